/*
 * Holds the dongle's sweep settings and derives the values sent to it. TSADongleInfo pairs the USB
 * handle info with a VSA2017Parameter struct kept as a field, so the static VSA2017 methods write
 * straight into the one shared object. A frequency or span change goes through
 * Set_Parameter_from_Frequency, which clamps the span, then the centre or start, picks PLL or FFT
 * mode from the span and calls Set_RBW, which calls Set_VBW. That order matters: the RBW reads the
 * mode and ptlTxPoints, and the VBW reads the RBW. Detector, PA, external IQ and trigger settings
 * are merged into the ptlMode bits.
 */
using System;
using DeviceManagement;
using Unit;

namespace DongleParameter
{
    class TSADongleInfo
    {
        /// <summary>
        /// Replaced by Set_Default_Value with the handle that was opened.
        /// </summary>
        public USBDongleInfo USBDongleInfo = new USBDongleInfo();
        /// <summary>
        /// A struct held as a field, so assignments through _TSADongle.VSA2017Para edit it in
        /// place. Copying it into a local, as Make_Command_Packet does, gives a snapshot.
        /// </summary>
        public VSA2017Parameter VSA2017Para;
    }

    struct VSA2017Parameter
    {
        // Bit 15 runs the sweep, bits 12-14 the detector, bit 11 external IQ, bits 9-10 the PA,
        // bit 8 the trigger.
        public UInt16 ptlMode;
        /// <summary>
        /// Points per sweep: FFTCaculationPoints (512) in FFT mode and FFTDisplayPoints (461) in
        /// PLL mode, as set by Set_Parameter_from_Frequency.
        /// </summary>
        public UInt16 ptlTxPoints;
        // Microseconds a sweep point (PLL) or a trace (FFT).
        public UInt32 ptlMainPeriod;
        // ADC samples averaged a point (PLL) or taken a trace (FFT).
        public UInt32 ptlSampleBufferSize;
        /// <summary>
        /// Divider minus one in bits 5-7, as built by Get_XTAL_Divider_Register_Value.
        /// </summary>
        public byte ptlMax2112XTALDividerRegister;
        public byte ptlMax2112LowpassFilterRegister;
        /// <summary>
        /// A DongleWorkingMode value, which Make_Command_Packet writes as one byte.
        /// </summary>
        public byte DongleWorkingMode;
        public UInt64 CenterFrequency;
        public UInt64 StartFrequency;
        public UInt64 SpanFrequency;
        /// <summary>
        /// When true, a span change keeps the centre and moves the start; otherwise it keeps the
        /// start (see Return_Updated_Frequency_Type).
        /// </summary>
        public bool SetSpanWithCenterFrequency;
        public bool CenterFrequencyIsKey;
        public bool AutoRBWOfPLL;
        public bool AutoRBWOfFFT;
        public bool AutoVBW;
        public bool ExternalIQ;
        public bool TriggerIsOn;
        public bool ReverseFrequencyOfFFT;
        /// <summary>
        /// Index into PLLRBW; Set_PLL_RBW chooses it while AutoRBWOfPLL is on.
        /// </summary>
        public int RBWIndexOfPLL;
        /// <summary>
        /// Make_FFT_FIR keeps FFTCaculationPoints &gt;&gt; (value - 1) samples of window, so each
        /// step up halves the window.
        /// </summary>
        public int RBWWindowParameterOfFFT;
        public double[] RBWFFT;
        /// <summary>
        /// Reference level in dBm: 0, -10, -20 or -30 after Set_Amplitude.
        /// </summary>
        public double Amplitude;
        public double AmplitudeOffset;
        public double ReferenceValue;
        public int FrequencyOffset;
        /// <summary>
        /// Detector already shifted into bits 12-14, the same place it takes in ptlMode.
        /// </summary>
        public UInt16 DetectorType;
        public byte DemodulationMode;
        public byte ScanMode;
    }

    static class VSA2017
    {
        public const int PointsMaxValue = 512;
        public const int FFTCaculationPoints = 512;
        public const int FFTDisplayPoints = 461;
        /// <summary>
        /// Lower band edge; with FrequencyMaxValue it gives the full span of 2175 - 925 = 1250 MHz,
        /// which Update_Span uses as its ceiling.
        /// </summary>
        public const UInt64 FullSpanFrequencyMinValue = 925000000;
        public const UInt64 FrequencyMaxValue = 2175000000;
        // One FFT trace: 461 bins of 10 kHz, sampled at 5.12 MHz. It is also the narrowest span.
        public const UInt64 FFTSpanFrequency = 4600000;
        /// <summary>
        /// Microseconds each PLL point waits before sampling; Set_VBW adds it to ptlMainPeriod.
        /// </summary>
        public const UInt32 PLLSettlingTime = 50;
        public const int DefaultRBWWindowParameterOfFFT = 1;
        public const byte Max2112LPFMinValue = 12;
        public const byte Max2112LPFDefaultValue = 40;
        /// <summary>
        /// 20 MHz, which Get_XTAL_Divider_Setting_Description divides by the divider: /4 gives 5
        /// MHz.
        /// </summary>
        public const double XTALFrequency = 20000000;
        /// <summary>
        /// Setting indexes count from XTALDividerValue[0], so index = divider - 1.
        /// </summary>
        public static byte[] XTALDividerValue = { 1, 8 };
        // The first row holds the parameters; every later row a frequency in MHz and a correction
        // for each of the four PA settings.
        public const int CalibrationParameterSize = 4;
        public const int CalibrationTableColumnCount = 5;
        /// <summary>
        /// 0x7FFF is 32767, the top of a signed 16-bit value.
        /// </summary>
        public const int CalibrationDataMaxValue = 0x7FFF;
        /// <summary>
        /// Ascending order is needed: Set_PLL_RBW takes the first entry that covers the point step.
        /// </summary>
        public static double[] PLLRBW = { 10000, 30000, 100000, 300000, 1000000, 3000000 };
        // 1.5 bins of the Hann window of each window parameter.
        public static double[] FFTRBW = { 15000, 30000, 60000, 120000 };

        /// <summary>
        /// Which of centre or start stays fixed while Set_Parameter_from_Frequency derives the
        /// other.
        /// </summary>
        public enum UpdatedFrequencyType { CenterFreq, StartFreq }
        public enum DongleWorkingMode { PLL, FFT }
        /// <summary>
        /// Numbering starts at 1. Shifted into bits 12-14, Sample becomes 0x1000.
        /// </summary>
        public enum DetectorType { Sample = 1, Average, Max, Min, Normal }
        public enum DemodulationMode { Null }

        /// <summary>
        /// Replaces the caller's object through the ref. It starts at full span (start 925 MHz,
        /// span 1250 MHz), so the StartFreq path gives a centre of 1550 MHz, PLL mode and auto RBW
        /// index 5: 1250 MHz / 460 is about 2.72 MHz, which only 3 MHz covers.
        /// </summary>
        public static void Set_Default_Value(ref TSADongleInfo _TSADongle, USBDongleInfo _USBDongleInfo)
        {
            _TSADongle = new TSADongleInfo();
            _TSADongle.USBDongleInfo = _USBDongleInfo;
            _TSADongle.VSA2017Para.AutoRBWOfPLL = true;
            _TSADongle.VSA2017Para.AutoRBWOfFFT = true;
            _TSADongle.VSA2017Para.AutoVBW = true;
            _TSADongle.VSA2017Para.RBWWindowParameterOfFFT = DefaultRBWWindowParameterOfFFT;
            _TSADongle.VSA2017Para.DetectorType = (int)DetectorType.Sample << 12;
            // ptlMode starts as 0x1000: Sample detector, bit 15 clear, PA 0, internal IQ.
            _TSADongle.VSA2017Para.ptlMode = Return_Final_Mode(0, _TSADongle.VSA2017Para.DetectorType, 0, false);
            _TSADongle.VSA2017Para.ReverseFrequencyOfFFT = false;
            _TSADongle.VSA2017Para.DemodulationMode = (byte)DemodulationMode.Null;
            _TSADongle.VSA2017Para.ScanMode = 0;
            _TSADongle.VSA2017Para.ptlMax2112LowpassFilterRegister = Max2112LPFDefaultValue;
            _TSADongle.VSA2017Para.ptlMax2112XTALDividerRegister = Get_XTAL_Divider_Register_Value(XTALDividerValue[0]);
            _TSADongle.VSA2017Para.StartFrequency = FullSpanFrequencyMinValue;
            _TSADongle.VSA2017Para.SpanFrequency = FrequencyMaxValue - FullSpanFrequencyMinValue;
            Set_Parameter_from_Frequency(ref _TSADongle, UpdatedFrequencyType.StartFreq);
        }

        public static void Set_Parameter_from_Frequency(ref TSADongleInfo _TSADongle, UpdatedFrequencyType _updatedFrequencyType)
        {
            // The span is clamped first because the centre and start limits below are computed
            // from it.
            Update_Span(ref _TSADongle);
            UInt64 span = _TSADongle.VSA2017Para.SpanFrequency;
            if (_updatedFrequencyType == UpdatedFrequencyType.CenterFreq)
            {
                // With a 100 MHz span, a centre of 0 rises to 975 MHz (start 925 MHz) and a centre
                // of 2.2 GHz falls to 2125 MHz. At the full 1250 MHz span only 1550 MHz is
                // allowed.
                _TSADongle.VSA2017Para.CenterFrequency = Math.Min(Math.Max(_TSADongle.VSA2017Para.CenterFrequency, FullSpanFrequencyMinValue + span / 2), FrequencyMaxValue - span / 2);
                _TSADongle.VSA2017Para.StartFrequency = _TSADongle.VSA2017Para.CenterFrequency - span / 2;
            }
            else
            {
                // Keeps start + span within 2175 MHz: with a 100 MHz span, a start of
                // UInt64.MaxValue becomes 2075 MHz.
                _TSADongle.VSA2017Para.StartFrequency = Math.Min(Math.Max(_TSADongle.VSA2017Para.StartFrequency, FullSpanFrequencyMinValue), FrequencyMaxValue - span);
                _TSADongle.VSA2017Para.CenterFrequency = _TSADongle.VSA2017Para.StartFrequency + span / 2;
            }
            // Update_Span never leaves the span below 4.6 MHz, so FFT mode is chosen only when the
            // span is exactly FFTSpanFrequency, for example after asking for 1 MHz.
            if (span <= FFTSpanFrequency)
            {
                _TSADongle.VSA2017Para.DongleWorkingMode = (byte)DongleWorkingMode.FFT;
                _TSADongle.VSA2017Para.ptlTxPoints = FFTCaculationPoints;
                // IQ counts of a tone at 0 dBm, in dB: the trace then reads dBm.
                _TSADongle.VSA2017Para.ReferenceValue = 80;
            }
            else
            {
                _TSADongle.VSA2017Para.DongleWorkingMode = (byte)DongleWorkingMode.PLL;
                _TSADongle.VSA2017Para.ptlTxPoints = FFTDisplayPoints;
                // Power counts of 0 dBm, in dB.
                _TSADongle.VSA2017Para.ReferenceValue = 90;
            }
            // Must run after the mode and ptlTxPoints are set, since the RBW and VBW are derived
            // from both.
            Set_RBW(ref _TSADongle);
        }

        public static void Update_Span(ref TSADongleInfo _TSADongle)
        {
            // Clamps the span to between 4.6 MHz and 1250 MHz: 1 MHz becomes 4.6 MHz and
            // UInt64.MaxValue becomes 1250 MHz.
            _TSADongle.VSA2017Para.SpanFrequency = Math.Min(Math.Max(_TSADongle.VSA2017Para.SpanFrequency, FFTSpanFrequency), FrequencyMaxValue - FullSpanFrequencyMinValue);
        }

        public static UpdatedFrequencyType Return_Updated_Frequency_Type(TSADongleInfo _TSADongle)
        {
            return _TSADongle.VSA2017Para.SetSpanWithCenterFrequency ? UpdatedFrequencyType.CenterFreq : UpdatedFrequencyType.StartFreq;
        }

        // The amplitude is the reference level: 0, -10, -20 or -30 dBm, for 0 to 30 dB of PA gain.
        public static void Set_Amplitude(ref TSADongleInfo _TSADongle, double _amplitude)
        {
            // Clamps to -30..0 dB, negates, divides by 10 and rounds, with .5 going to the even
            // integer. So -20 gives PA mode 2, -100 gives 3, +5 gives 0 and -25 gives 2.
            int paMode = Convert.ToInt32(Math.Round(-Math.Min(0, Math.Max(-30, _amplitude)) / 10));
            _TSADongle.VSA2017Para.Amplitude = -10 * paMode;
            // Passing ptlMode as the detector argument keeps bits 12-14 as they are. The PA mode
            // goes to bits 9-10: 2 << 9 = 0x0400.
            _TSADongle.VSA2017Para.ptlMode = Return_Final_Mode(_TSADongle.VSA2017Para.ptlMode, _TSADongle.VSA2017Para.ptlMode, Convert.ToUInt16(paMode << 9), _TSADongle.VSA2017Para.ExternalIQ);
        }

        public static DongleWorkingMode Get_Dongle_Working_Mode(TSADongleInfo _TSADongle)
        {
            return (DongleWorkingMode)_TSADongle.VSA2017Para.DongleWorkingMode;
        }

        // The narrowest RBW that covers the step between two sweep points.
        public static void Set_PLL_RBW(ref TSADongleInfo _TSADongle)
        {
            // For example, 100 MHz over 460 steps is about 217 kHz.
            double step = (double)_TSADongle.VSA2017Para.SpanFrequency / (_TSADongle.VSA2017Para.ptlTxPoints - 1);
            int rbwIndex = 0;
            // Stops at the first RBW at least the step (300 kHz, index 3, for 217 kHz), or at the
            // last, 3 MHz, when no entry covers it.
            while (rbwIndex < PLLRBW.Length - 1 && PLLRBW[rbwIndex] < step)
            {
                rbwIndex++;
            }
            Set_PLL_RBW(ref _TSADongle, rbwIndex);
        }

        public static void Set_PLL_RBW(ref TSADongleInfo _TSADongle, int _rbwIndex)
        {
            _TSADongle.VSA2017Para.RBWIndexOfPLL = _rbwIndex;
        }

        // The VBW follows the RBW. PLL: one ADC sample a microsecond over 1/VBW after the PLL has
        // settled; FFT: one trace of FFTCaculationPoints samples at 5.12 MHz.
        public static void Set_VBW(ref TSADongleInfo _TSADongle)
        {
            if (Get_Dongle_Working_Mode(_TSADongle) == DongleWorkingMode.PLL)
            {
                // Takes ceil(1e6 / RBW) samples: 300 kHz gives 4 and 10 kHz gives 100.
                _TSADongle.VSA2017Para.ptlSampleBufferSize = Convert.ToUInt32(Math.Ceiling(1000000 / PLLRBW[_TSADongle.VSA2017Para.RBWIndexOfPLL]));
                // Settling plus sampling, for example 50 + 4 = 54 µs a point at 300 kHz.
                _TSADongle.VSA2017Para.ptlMainPeriod = PLLSettlingTime + _TSADongle.VSA2017Para.ptlSampleBufferSize;
            }
            else
            {
                _TSADongle.VSA2017Para.ptlSampleBufferSize = FFTCaculationPoints;
                // 460 * 1,000,000 / 4,600,000 = 100 µs; the product still fits in an int before
                // the division widens it to UInt64.
                _TSADongle.VSA2017Para.ptlMainPeriod = Convert.ToUInt32((FFTDisplayPoints - 1) * 1000000 / FFTSpanFrequency);
            }
        }

        public static void Set_RBW(ref TSADongleInfo _TSADongle)
        {
            if (Get_Dongle_Working_Mode(_TSADongle) == DongleWorkingMode.PLL)
            {
                // With auto off, a manually chosen RBWIndexOfPLL is left as it is.
                if (_TSADongle.VSA2017Para.AutoRBWOfPLL) Set_PLL_RBW(ref _TSADongle);
            }
            else if (_TSADongle.VSA2017Para.AutoRBWOfFFT)
            {
                // Auto FFT RBW always returns to window parameter 1, the widest window and
                // narrowest RBW.
                _TSADongle.VSA2017Para.RBWWindowParameterOfFFT = DefaultRBWWindowParameterOfFFT;
            }
            Set_VBW(ref _TSADongle);
            // With the trigger on, each sweep waits for it.
            _TSADongle.VSA2017Para.ptlMode = Convert.ToUInt16(_TSADongle.VSA2017Para.TriggerIsOn ? _TSADongle.VSA2017Para.ptlMode | 0x0100 : _TSADongle.VSA2017Para.ptlMode & 0xFEFF);
        }

        // Sweep times are in microseconds.
        public static UInt32 Get_Main_Period(TSADongleInfo _TSADongle, double _sweepTime)
        {
            if (Get_Dongle_Working_Mode(_TSADongle) == DongleWorkingMode.PLL)
            {
                // In PLL mode the period is per point: 1,000,000 µs / 461 rounds to 2169. In FFT
                // mode one period is one trace, so the time is used as given.
                _sweepTime = _sweepTime / _TSADongle.VSA2017Para.ptlTxPoints;
            }
            return Convert.ToUInt32(Math.Round(_sweepTime));
        }

        public static UInt32 Get_Sample_Buffer_Size(TSADongleInfo _TSADongle, double _ratio)
        {
            // Scales the current buffer size and rounds: 100 * 0.5 = 50.
            return Convert.ToUInt32(Math.Round(_TSADongle.VSA2017Para.ptlSampleBufferSize * _ratio));
        }

        public static UInt64 Get_Sweep_Time(TSADongleInfo _TSADongle)
        {
            if (Get_Dongle_Working_Mode(_TSADongle) == DongleWorkingMode.PLL)
            {
                // Widened to UInt64 before multiplying: 2169 * 461 = 999,909 µs.
                return (UInt64)_TSADongle.VSA2017Para.ptlMainPeriod * _TSADongle.VSA2017Para.ptlTxPoints;
            }
            return _TSADongle.VSA2017Para.ptlMainPeriod;
        }

        // The divider minus one, in bits 5-7.
        public static byte Get_XTAL_Divider_Register_Value(byte _divider)
        {
            // Divider 1 gives 0x00 and 8 gives 0xE0. A divider of 0 or above 8 falls outside a
            // byte, and Convert.ToByte throws OverflowException.
            return Convert.ToByte((_divider - 1) << 5);
        }

        public static string Get_XTAL_Divider_Setting_Description(byte _divider)
        {
            // 20 MHz / 4 = 5 MHz gives "XTAL/4 (5MHz)".
            double clock = XTALFrequency / _divider;
            string unit = UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, clock);
            return "XTAL/" + _divider + " (" + UnitConversion.ReturnValueWithUnit(clock, unit) + unit + ")";
        }

        public static int Get_XTAL_Divider_Setting_Index(TSADongleInfo _TSADongle)
        {
            // Register 0x60 (divider 4) gives 3 + 1 - 1 = 3.
            return (_TSADongle.VSA2017Para.ptlMax2112XTALDividerRegister >> 5) + 1 - XTALDividerValue[0];
        }

        // Register value Max2112LPFMinValue gives 4 MHz, each one above it 145 kHz more.
        public static string[] Get_Lowpass_Filter_Bandwidth_Array()
        {
            // One entry for each register value from 12 to 255, 244 in all; entry k stands for
            // register k + 12.
            string[] lpfBandwidth = new string[256 - Max2112LPFMinValue];
            for (int k = 0; k < lpfBandwidth.Length; k++)
            {
                // k = 5 gives 4,725,000 Hz, shown as 4.725MHz; k = 28 is the default register 40.
                double bandwidth = 4000000 + k * 145000;
                string unit = UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, bandwidth);
                lpfBandwidth[k] = UnitConversion.ReturnValueWithUnit(bandwidth, unit) + unit;
            }
            return lpfBandwidth;
        }

        /// <summary>
        /// Taking the object by value is enough: TSADongleInfo is a class and VSA2017Para is a
        /// field. Only bit 11 can change, because the detector and PA arguments are ptlMode itself.
        /// </summary>
        public static void Set_IQ_Mode(TSADongleInfo _TSADongle)
        {
            _TSADongle.VSA2017Para.ptlMode = Return_Final_Mode(_TSADongle.VSA2017Para.ptlMode, _TSADongle.VSA2017Para.ptlMode, _TSADongle.VSA2017Para.ptlMode, _TSADongle.VSA2017Para.ExternalIQ);
        }

        public static UInt16 Return_Final_Mode(UInt16 _mode, UInt16 _detectorType, UInt16 _paMode, bool _externalIQ)
        {
            // Bits 15 and 0-8 come from _mode, 12-14 from _detectorType, 9-10 from _paMode and 11
            // from _externalIQ. For example, (0, 0x1000, 0, false) gives 0x1000.
            return Convert.ToUInt16((_mode & 0x81FF) | (_detectorType & 0x7000) | (_paMode & 0x0600) | (_externalIQ ? 0x0800 : 0));
        }

        public static DetectorType Get_Detector_Type(TSADongleInfo _TSADongle)
        {
            // The default 0x1000 gives 1, Sample.
            return (DetectorType)((_TSADongle.VSA2017Para.DetectorType >> 12) & 0x07);
        }
    }
}
