/*
 * Controls a spectrum-analyzer dongle reached through a virtual serial port and turns its data
 * packets into display traces. One SpectrumAnalyzer keeps all device settings in curTSADongle.
 * Most setters change those settings through VSA2017 helpers and then download the whole parameter
 * block with Send_Command_Process. A successful download sets the expected packet size and resets
 * the receive offset. ReceiveNewData then reads one packet per call into the next slot of a pinned
 * ring buffer. GetOneSeriesOfData checks the packet header and converts the payload either from
 * 32-bit power words or from 16-bit I/Q pairs through an FFT. GetUSBDongleHandle must succeed
 * first, because it opens the port, pins the receive buffer and loads default settings.
 */
using System;
using System.Runtime.InteropServices;
using System.Numerics;
using System.IO;
using System.Collections.Generic;
using DeviceManagement;
using Protocol;
using DongleParameter;
using DSP;
using Unit;
using VSA2017 = DongleParameter.VSA2017;

namespace TSA2018
{
    public class SpectrumAnalyzer
    {
        private int PointMaxValue = VSA2017.PointsMaxValue;
        /// <summary>
        /// The receive area holds RxBufferTotal slots of SingleRxBufferMaxSize bytes each.
        /// AddressOffset walks through these slots and wraps back to the first.
        /// </summary>
        private static int RxBufferMaxValue = VSA2017VirtualCOM.SingleRxBufferMaxSize * VSA2017VirtualCOM.RxBufferTotal;
        private byte[] RxBuffer = new byte[RxBufferMaxValue];
        /// <summary>
        /// Pins RxBuffer so that ReadFile can write into it through RxBufferIntPtr.
        /// GetUSBDongleHandle allocates it once and it stays pinned for the life of the object. The
        /// pointer remains zero until a port has been found.
        /// </summary>
        private GCHandle RxBufferHandle;
        private IntPtr RxBufferIntPtr = IntPtr.Zero;
        private Int16[] iPoint = new Int16[VSA2017.PointsMaxValue];
        private Int16[] qPoint = new Int16[VSA2017.PointsMaxValue];

        /// <summary>
        /// Holds every setting. Each download sends all of it, so a setter only has to change
        /// fields here before calling Send_Command_Process.
        /// </summary>
        private TSADongleInfo curTSADongle = new TSADongleInfo();
        /// <summary>
        /// Byte offset in RxBuffer where the next packet is read. It is set back to 0 by a
        /// successful command send and after a packet fails the header check.
        /// </summary>
        private int AddressOffset = 0;
        /// <summary>
        /// Expected bytes per packet, ptlTxPoints * 4 + 16. It stays 0 until the first successful
        /// command send.
        /// </summary>
        private int rxDataLength = 0;

        public SpectrumAnalyzer()
        {
        }

        public int GetDongleStatus()
        {
            // Asks USBDongle whether the stored device info must be captured again. The meaning of
            // the int is defined by USBDongle.
            return USBDongle.NeedToRecaptureDongle(curTSADongle.USBDongleInfo);
        }

        /// <summary>
        /// Finds the virtual serial port. On success it pins RxBuffer and resets all settings to
        /// defaults for the device found, but nothing is sent to the dongle yet, so SetDefault or
        /// StartDongle must follow. On failure it stores empty device info whose handle is
        /// IntPtr.Zero.
        /// </summary>
        public bool GetUSBDongleHandle()
        {
            USBDongleInfo dongleInfo = new USBDongleInfo();
            bool blResult = SerialDevice.Get_Virtual_SerialPort_Handle(ref dongleInfo);
            if (blResult)
            {
                // The IsAllocated guard keeps a second call, for example after reconnecting, from
                // pinning the same buffer again.
                if (!RxBufferHandle.IsAllocated) RxBufferHandle = GCHandle.Alloc(RxBuffer, GCHandleType.Pinned);
                RxBufferIntPtr = RxBufferHandle.AddrOfPinnedObject();
                VSA2017.Set_Default_Value(ref curTSADongle, dongleInfo);
            }
            else
            {
                curTSADongle.USBDongleInfo = new USBDongleInfo();
            }
            return blResult;
        }

        public string GetSerialNumber()
        {
            try
            {
                // Returns only the first 10 characters. A null serial, or one shorter than 10
                // characters, makes Substring throw, and the method then returns an empty string.
                return curTSADongle.USBDongleInfo.SerialNumber.Substring(0, 10);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reloads the defaults while keeping the current device info, sets bit 15 of ptlMode and
        /// downloads everything. Any exception is reported as DongleNotOpen.
        /// </summary>
        public ushort SetDefault()
        {
            try
            {
                VSA2017.Set_Default_Value(ref curTSADongle, curTSADongle.USBDongleInfo);
                // 0x8000 is the same ptlMode bit that StartDongle sets and StopDongle clears, so
                // the defaults are downloaded with that bit on.
                curTSADongle.VSA2017Para.ptlMode = Convert.ToUInt16(curTSADongle.VSA2017Para.ptlMode | 0x8000);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
              }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }

        }

        /// <summary>
        /// Tells the caller how many trace values ReceiveNewData produces in the current working
        /// mode.
        /// </summary>
        public int GetPointNumber()
        {
            if (curTSADongle.VSA2017Para.DongleWorkingMode == (byte)VSA2017.DongleWorkingMode.PLL)
            {
                return curTSADongle.VSA2017Para.ptlTxPoints;
            }
            else
            {
                // In FFT mode the trace always has FFTDisplayPoints points, whatever ptlTxPoints
                // holds.
                return VSA2017.FFTDisplayPoints;
            }
        }

        /// <summary>
        /// Sets bit 15 of ptlMode, keeps the other bits and downloads the settings. The OR yields
        /// an int, so Convert.ToUInt16 narrows it back to the field type.
        /// </summary>
        public ushort StartDongle()
        {
            try
            {
                curTSADongle.VSA2017Para.ptlMode = Convert.ToUInt16(curTSADongle.VSA2017Para.ptlMode | 0x8000);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Makes the center frequency the anchor (SetSpanWithCenterFrequency is true), so a later
        /// SetSpan keeps the center fixed. The dependent frequencies are recomputed before the
        /// stored amplitude is applied again, and then everything is downloaded.
        /// </summary>
        public ushort SetCenterFrequency(UInt64 centerFrequency)
        {
            try
            {
                curTSADongle.VSA2017Para.CenterFrequency = centerFrequency;
                curTSADongle.VSA2017Para.SetSpanWithCenterFrequency = true;
                VSA2017.Set_Parameter_from_Frequency(ref curTSADongle, VSA2017.UpdatedFrequencyType.CenterFreq);
                VSA2017.Set_Amplitude(ref curTSADongle, curTSADongle.VSA2017Para.Amplitude);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        public UInt64 GetCenterFrequency()
        {
            return curTSADongle.VSA2017Para.CenterFrequency;
        }

        /// <summary>
        /// Makes the start frequency the anchor, so a later SetSpan keeps the start fixed. The
        /// order is the same as in SetCenterFrequency: frequencies first, then amplitude, then
        /// download.
        /// </summary>
        public ushort SetStartFrequency(UInt64 startFrequency)
        {
            try
            {
                curTSADongle.VSA2017Para.StartFrequency = startFrequency;
                curTSADongle.VSA2017Para.SetSpanWithCenterFrequency = false;
                VSA2017.Set_Parameter_from_Frequency(ref curTSADongle, VSA2017.UpdatedFrequencyType.StartFreq);
                VSA2017.Set_Amplitude(ref curTSADongle, curTSADongle.VSA2017Para.Amplitude);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        public UInt64 GetStartFrequency()
        {
            return curTSADongle.VSA2017Para.StartFrequency;
        }

        /// <summary>
        /// The caller chooses which edge stays fixed. Update_Span runs before
        /// Set_Parameter_from_Frequency, which gets the frequency type that
        /// Return_Updated_Frequency_Type picks for the new state. Unlike the center and start
        /// setters, this one does not apply the amplitude again.
        /// </summary>
        public ushort SetSpan(UInt64 spanFrequency,bool setSpanWithCenterFrequency)
        {
            try
            {
                curTSADongle.VSA2017Para.SetSpanWithCenterFrequency = setSpanWithCenterFrequency;
                curTSADongle.VSA2017Para.SpanFrequency = spanFrequency;
                VSA2017.Update_Span(ref curTSADongle);
                VSA2017.Set_Parameter_from_Frequency(ref curTSADongle, VSA2017.Return_Updated_Frequency_Type(curTSADongle));
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        public UInt64 GetSpan()
        {
            return curTSADongle.VSA2017Para.SpanFrequency;
        }

        /// <summary>
        /// Sweeps from FullSpanFrequencyMinValue up to FrequencyMaxValue. Auto RBW (PLL) and auto
        /// VBW are switched on and the amplitude is set to 0 instead of the stored value.
        /// </summary>
        public ushort SetFullSpan()
        {
            try
            {
                curTSADongle.VSA2017Para.CenterFrequencyIsKey = false;
                curTSADongle.VSA2017Para.AutoRBWOfPLL = true;
                curTSADongle.VSA2017Para.AutoVBW = true;
                curTSADongle.VSA2017Para.StartFrequency = VSA2017.FullSpanFrequencyMinValue;
                // The start frequency must already be set on the line above, because the span is
                // derived from it. Start plus span then equals FrequencyMaxValue.
                curTSADongle.VSA2017Para.SpanFrequency = VSA2017.FrequencyMaxValue - curTSADongle.VSA2017Para.StartFrequency;
                curTSADongle.VSA2017Para.SetSpanWithCenterFrequency = false;
                VSA2017.Set_Parameter_from_Frequency(ref curTSADongle, VSA2017.UpdatedFrequencyType.StartFreq);
                VSA2017.Set_Amplitude(ref curTSADongle, 0);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Applies the amplitude through VSA2017.Set_Amplitude and downloads. Any exception is
        /// reported as DongleNotOpen.
        /// </summary>
        public ushort SetAmplitude(double amplitude)
        {
            try
            {
                VSA2017.Set_Amplitude(ref curTSADongle, amplitude);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        public double GetAmplitude()
        {
            return curTSADongle.VSA2017Para.Amplitude;
        }

        /// <summary>
        /// PLL mode only raises the auto flag and lets Set_PLL_RBW and Set_VBW choose the values.
        /// FFT mode puts the window parameter back to its default and rebuilds the FIR before
        /// Set_RBW.
        /// </summary>
        public ushort SetAutoRbw()
        {
            try
            {
                if (VSA2017.Get_Dongle_Working_Mode(curTSADongle) == VSA2017.DongleWorkingMode.PLL)
                {
                    curTSADongle.VSA2017Para.AutoRBWOfPLL = true;
                    VSA2017.Set_PLL_RBW(ref curTSADongle);
                    VSA2017.Set_VBW(ref curTSADongle);
                    return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
                }
                else
                {
                    curTSADongle.VSA2017Para.AutoRBWOfFFT = true;
                    curTSADongle.VSA2017Para.RBWWindowParameterOfFFT = VSA2017.DefaultRBWWindowParameterOfFFT;
                    curTSADongle.VSA2017Para.RBWFFT = DSP.VSA2017.Make_FFT_FIR(curTSADongle.VSA2017Para.RBWWindowParameterOfFFT);
                    VSA2017.Set_RBW(ref curTSADongle);
                    return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
                }
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// The index is checked against the RBW table of the current mode, PLLRBW or FFTRBW. An
        /// out-of-range index returns RBW_Index_Error before any setting changes. PLL mode stores
        /// the index directly and then recomputes VBW. FFT mode stores index + 1 as the window
        /// parameter and then recomputes the frequency settings.
        /// </summary>
        public ushort SetManulRbw(int rbwIndex)
        {
            try
            {
                if (VSA2017.Get_Dongle_Working_Mode(curTSADongle) == VSA2017.DongleWorkingMode.PLL)
                {
                    if (rbwIndex < 0 || rbwIndex >= VSA2017.PLLRBW.Length) return Convert.ToUInt16(VSA2017VirtualCOM.ErrorType.RBW_Index_Error);
                    curTSADongle.VSA2017Para.AutoRBWOfPLL = false;
                    curTSADongle.VSA2017Para.RBWIndexOfPLL = rbwIndex;
                    VSA2017.Set_PLL_RBW(ref curTSADongle, curTSADongle.VSA2017Para.RBWIndexOfPLL);
                    VSA2017.Set_VBW(ref curTSADongle);
                    return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
                }
                else
                {
                    if (rbwIndex < 0 || rbwIndex >= VSA2017.FFTRBW.Length) return Convert.ToUInt16(VSA2017VirtualCOM.ErrorType.RBW_Index_Error);
                    curTSADongle.VSA2017Para.AutoRBWOfFFT = false;
                    // Index 0 becomes window parameter 1, and so on. GetRbwCurrentIndex subtracts
                    // 1 to reverse this mapping.
                    curTSADongle.VSA2017Para.RBWWindowParameterOfFFT = rbwIndex + 1;
                    curTSADongle.VSA2017Para.RBWFFT = DSP.VSA2017.Make_FFT_FIR(curTSADongle.VSA2017Para.RBWWindowParameterOfFFT);
                    VSA2017.Set_Parameter_from_Frequency(ref curTSADongle, VSA2017.Return_Updated_Frequency_Type(curTSADongle));
                    return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
                }
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// clockIndex counts from XTALDividerValue[0], in the same order as GetClockModeDesc, so
        /// index 0 selects divider XTALDividerValue[0]. There is no range check. A sum outside
        /// 0..255 makes Convert.ToByte throw, which is reported as DongleNotOpen.
        /// </summary>
        public ushort SetClock(int clockIndex)
        {
            try
            {
                curTSADongle.VSA2017Para.ptlMax2112XTALDividerRegister = VSA2017.Get_XTAL_Divider_Register_Value(Convert.ToByte(clockIndex + VSA2017.XTALDividerValue[0]));
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Internal I/Q uses the default MAX2112 low-pass register value. External I/Q maps iqIndex
        /// onto the register as iqIndex + Max2112LPFMinValue. ExternalIQ is stored before the index
        /// check, so an out-of-range index returns Max2112_Lowpass_Filter_Register_Error after the
        /// flag has already been set.
        /// </summary>
        public ushort SetIQ(bool externalIQ, int iqIndex)
        {
            try
            {
                curTSADongle.VSA2017Para.ExternalIQ = externalIQ;
                if (curTSADongle.VSA2017Para.ExternalIQ == false)
                {
                    curTSADongle.VSA2017Para.ptlMax2112LowpassFilterRegister = VSA2017.Max2112LPFDefaultValue;
                }
                else
                {
                    string[] lpfBandwidth = VSA2017.Get_Lowpass_Filter_Bandwidth_Array();
                    if (iqIndex < 0 || iqIndex >= lpfBandwidth.Length) return Convert.ToUInt16(VSA2017VirtualCOM.ErrorType.Max2112_Lowpass_Filter_Register_Error);
                    curTSADongle.VSA2017Para.ptlMax2112LowpassFilterRegister = Convert.ToByte(iqIndex + VSA2017.Max2112LPFMinValue);
                }
                VSA2017.Set_IQ_Mode(curTSADongle);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Set_RBW runs after the flag changes so the RBW-derived settings take the trigger state
        /// into account.
        /// </summary>
        public ushort SetTrigger(bool triggerIsOn)
        {
            try
            {
                curTSADongle.VSA2017Para.TriggerIsOn = triggerIsOn;
                VSA2017.Set_RBW(ref curTSADongle);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Detector indexes follow the order of GetDetectorTypeDesc. Indexes above 4 fall back to 0
        /// (Sample). A negative index matches no branch and leaves bits 12 to 14 cleared.
        /// </summary>
        public ushort SetDetectorType(int detectorTypeIndex)
        {
            try
            {
                if (detectorTypeIndex > 4) detectorTypeIndex = 0;
                // Mask 0x8fff clears bits 12 to 14 and keeps bit 15 and the low bits. The OR below
                // then writes index + 1 into that field, so index 2 gives 0x3000.
                curTSADongle.VSA2017Para.DetectorType = Convert.ToUInt16(curTSADongle.VSA2017Para.DetectorType & 0x8fff);
                if (detectorTypeIndex == 0)
                {
                    curTSADongle.VSA2017Para.DetectorType = Convert.ToUInt16(curTSADongle.VSA2017Para.DetectorType | 0x1000);
                }
                else if (detectorTypeIndex == 1)
                {
                    curTSADongle.VSA2017Para.DetectorType = Convert.ToUInt16(curTSADongle.VSA2017Para.DetectorType | 0x2000);
                }
                else if (detectorTypeIndex == 2)
                {
                    curTSADongle.VSA2017Para.DetectorType = Convert.ToUInt16(curTSADongle.VSA2017Para.DetectorType | 0x3000);
                }
                else if (detectorTypeIndex == 3)
                {
                    curTSADongle.VSA2017Para.DetectorType = Convert.ToUInt16(curTSADongle.VSA2017Para.DetectorType | 0x4000);
                }
                else if (detectorTypeIndex == 4)
                {
                    curTSADongle.VSA2017Para.DetectorType = Convert.ToUInt16(curTSADongle.VSA2017Para.DetectorType | 0x5000);
                }
                // Bits 9 and 10 of ptlMode are passed to Return_Final_Mode together with the
                // detector field and the I/Q flag. The combined mode is stored only when it
                // differs from the current one.
                UInt16 applyPAMode = Convert.ToUInt16(curTSADongle.VSA2017Para.ptlMode & 0x0600);
                UInt16 finalMode = VSA2017.Return_Final_Mode(curTSADongle.VSA2017Para.ptlMode, curTSADongle.VSA2017Para.DetectorType, applyPAMode, curTSADongle.VSA2017Para.ExternalIQ);
                if (finalMode != curTSADongle.VSA2017Para.ptlMode)
                {
                    curTSADongle.VSA2017Para.ptlMode = finalMode;
                }
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Stores the frequency offset and downloads it with all other settings.
        /// </summary>
        public ushort SetFrequencyOffset(int frequencyOffset)
        {
            try
            {
                curTSADongle.VSA2017Para.FrequencyOffset = frequencyOffset;
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        public int GetFrequencyOffset()
        {
            return curTSADongle.VSA2017Para.FrequencyOffset;
        }

        /// <summary>
        /// Stores the offset only and sends nothing. GetOneSeriesOfData and FFT_Convert add it in
        /// software to every converted value.
        /// </summary>
        public ushort SetAmplitudeOffset(double amplitudeOffset)
        {
            try
            {
                curTSADongle.VSA2017Para.AmplitudeOffset = amplitudeOffset;
                return (ushort)VSA2017VirtualCOM.ErrorType.NoError;
            }
            catch
            {
                return (ushort)VSA2017VirtualCOM.ErrorType.UnknowError;
            }
        }

        public double GetAmplitudeOffset()
        {
            return curTSADongle.VSA2017Para.AmplitudeOffset;
        }

        /// <summary>
        /// Set_RBW runs first so the main period for the requested sweep time is based on the
        /// current RBW. The settings change only when the new period is longer. For example, a
        /// current period of 1000 and a new one of 2500 give a ratio of 2.5, which also scales the
        /// sample buffer in PLL mode. A shorter request leaves the period unchanged, but the
        /// settings are still downloaded.
        /// </summary>
        public ushort SetSweepTime(double sweepTime)
        {
            try
            {
                VSA2017.Set_RBW(ref curTSADongle);
                UInt32 newMainPeriod = VSA2017.Get_Main_Period(curTSADongle, sweepTime);
                double ratio = Convert.ToDouble(newMainPeriod) / curTSADongle.VSA2017Para.ptlMainPeriod;
                if (ratio > 1)
                {
                    if (VSA2017.Get_Dongle_Working_Mode(curTSADongle) == VSA2017.DongleWorkingMode.PLL)
                    {
                        curTSADongle.VSA2017Para.ptlSampleBufferSize = VSA2017.Get_Sample_Buffer_Size(curTSADongle, ratio);
                    }
                    curTSADongle.VSA2017Para.ptlMainPeriod = newMainPeriod;
                }
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Returns 0 if VSA2017.Get_Sweep_Time throws.
        /// </summary>
        public UInt64 GetSweepTime()
        {
            try
            {
                return VSA2017.Get_Sweep_Time(curTSADongle);
            }
            catch
            {
                return 0;
            }
        }

        public Boolean IsExternalIQ()
        {
            return curTSADongle.VSA2017Para.ExternalIQ;
        }

        public Boolean TriggerIsOn()
        {
            return curTSADongle.VSA2017Para.TriggerIsOn;
        }

        /// <summary>
        /// Clears bit 15 of ptlMode with mask 0x7FFF, keeps every other bit and downloads the
        /// settings.
        /// </summary>
        public ushort StopDongle()
        {
            try
            {
                curTSADongle.VSA2017Para.ptlMode = Convert.ToUInt16(curTSADongle.VSA2017Para.ptlMode & 0x7FFF);
                return Send_Command_Process(curTSADongle, (byte)VSA2017VirtualCOM.CommandID.Download, (UInt16)VSA2017VirtualCOM.ControlID.AllParameter);
            }
            catch
            {
                return (UInt16)VSA2017VirtualCOM.ErrorType.DongleNotOpen;
            }
        }

        /// <summary>
        /// Returns one description per divider value from XTALDividerValue[0] through
        /// XTALDividerValue[1], inclusive. The position in the list is the clockIndex that SetClock
        /// expects.
        /// </summary>
        public string[] GetClockModeDesc()
        {
            List<string> clockModeArray = new List<string>();
            for (byte i = VSA2017.XTALDividerValue[0]; i <= VSA2017.XTALDividerValue[1]; i++)
            {
                clockModeArray.Add(VSA2017.Get_XTAL_Divider_Setting_Description(i));
            }
            return clockModeArray.ToArray();
        }

        public int GetClockModeCurrentIndex()
        {
            try
            {
                // Returns -1 if the helper throws.
                return VSA2017.Get_XTAL_Divider_Setting_Index(curTSADongle);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Copies the helper's bandwidth strings into a new array. Positions match the iqIndex
        /// taken by SetIQ.
        /// </summary>
        public string[] GetLowpassFilterBandwidthOfExternalIQ()
        {
            List<string> lpfBandwidth = new List<string>();
            lpfBandwidth.AddRange(VSA2017.Get_Lowpass_Filter_Bandwidth_Array());
            return lpfBandwidth.ToArray();
        }

        public int GetLowpassFilterBandwidthCurrentIndex()
        {
            // Reverses the mapping in SetIQ: register value minus Max2112LPFMinValue gives the
            // list position.
            return curTSADongle.VSA2017Para.ptlMax2112LowpassFilterRegister - VSA2017.Max2112LPFMinValue;
        }

        public string[] GetDetectorTypeDesc()
        {
            // The order defines the indexes used by SetDetectorType and
            // GetDetectorTypeCurrentIndex.
            return new string[] { "Sample", "Average", "Max", "Min", "Normal" };
        }

        public int GetDetectorTypeCurrentIndex()
        {
            // Maps the detector enum back to its list position. Any other value gives -1.
            VSA2017.DetectorType currentDetectorType = VSA2017.Get_Detector_Type(curTSADongle);
            if (currentDetectorType == VSA2017.DetectorType.Sample)
            {
                return 0;
            }
            else if (currentDetectorType == VSA2017.DetectorType.Average)
            {
                return 1;
            }
            else if (currentDetectorType == VSA2017.DetectorType.Max)
            {
                return 2;
            }
            else if (currentDetectorType == VSA2017.DetectorType.Min)
            {
                return 3;
            }
            else if (currentDetectorType == VSA2017.DetectorType.Normal)
            {
                return 4;
            }
            else return -1;
        }

        /// <summary>
        /// Builds one label per RBW entry of the current mode. Each value is scaled to the unit
        /// UnitConversion picks for it, followed by the unit text. Positions match the rbwIndex of
        /// SetManulRbw.
        /// </summary>
        public string[] GetRbwDesc()
        {
            List<string> rbwArray = new List<string>();
            if (VSA2017.Get_Dongle_Working_Mode(curTSADongle) == VSA2017.DongleWorkingMode.PLL)
            {
                for (int i = VSA2017.PLLRBW.GetLowerBound(0); i < VSA2017.PLLRBW.Length; i++)
                {
                    string rbwUnit = UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, VSA2017.PLLRBW[i]);
                    rbwArray.Add(UnitConversion.ReturnValueWithUnit(VSA2017.PLLRBW[i], rbwUnit) + rbwUnit);
                }
            }
            else
            {
                for (int i = VSA2017.FFTRBW.GetLowerBound(0); i < VSA2017.FFTRBW.Length; i++)
                {
                    string rbwUnit = UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, VSA2017.FFTRBW[i]);
                    rbwArray.Add(UnitConversion.ReturnValueWithUnit(VSA2017.FFTRBW[i], rbwUnit) + rbwUnit);
                }
            }
            return rbwArray.ToArray();
        }

        public int GetRbwCurrentIndex()
        {
            if (VSA2017.Get_Dongle_Working_Mode(curTSADongle) == VSA2017.DongleWorkingMode.PLL)
            {
                return curTSADongle.VSA2017Para.RBWIndexOfPLL;
            }
            else
            {
                // Reverses SetManulRbw, where the FFT window parameter equals index + 1.
                return curTSADongle.VSA2017Para.RBWWindowParameterOfFFT - 1;
            }
        }

        public bool GetAutoRbwStatus()
        {
            if (VSA2017.Get_Dongle_Working_Mode(curTSADongle) == VSA2017.DongleWorkingMode.PLL)
            {
                return curTSADongle.VSA2017Para.AutoRBWOfPLL;
            }
            else
            {
                return curTSADongle.VSA2017Para.AutoRBWOfFFT;
            }
        }

        /// <summary>
        /// Reads one packet of rxDataLength bytes into RxBuffer at AddressOffset through the pinned
        /// pointer. Only the byte count decides success, and a short read returns false with
        /// rawData unchanged. In power mode rawData is filled in place and must hold ptlTxPoints
        /// values. In the FFT path it is replaced by a new array. The method also returns true when
        /// the packet fails the header check and no data is written.
        /// </summary>
        public Boolean ReceiveNewData(ref double[] rawData, ref int rawDataLength)
        {
            int numOfByteRead = 0;
            Win32.OVERLAPPED gOverLapped = new Win32.OVERLAPPED();
            Win32.Kernel.ReadFile(curTSADongle.USBDongleInfo.DeviceHandle, RxBufferIntPtr + AddressOffset, rxDataLength, ref numOfByteRead, ref gOverLapped);
            if(numOfByteRead == rxDataLength)
            {
                GetOneSeriesOfData(curTSADongle, RxBuffer, rxDataLength, ref AddressOffset, ref rawData, ref rawDataLength);
                return true;
            }
            else
            {
                return false; 
            }
        }

        /// <summary>
        /// Packet layout: a header checked by Is_Correct_Packet, a format byte at IsPowerData, then
        /// 4 payload bytes per point starting at Data. The offset advances only for packets that
        /// pass the header check.
        /// </summary>
        private void GetOneSeriesOfData(TSADongleInfo _TSADongle, byte [] rxBuffer, int rxDataLength, ref int addressOffset, ref double[] rawData, ref int rawDataLength)
        {
            UInt16 dataPoints = _TSADongle.VSA2017Para.ptlTxPoints;
            double referenceValue = _TSADongle.VSA2017Para.ReferenceValue;
            Boolean blReverse = _TSADongle.VSA2017Para.ReverseFrequencyOfFFT;
            byte demodulationMode = _TSADongle.VSA2017Para.DemodulationMode;
            UInt16 dataLength = Convert.ToUInt16(_TSADongle.VSA2017Para.ptlTxPoints * 4);

            if (Is_Correct_Packet(addressOffset, rxDataLength, rxBuffer, dataLength))
            {
                int isPowerData = rxBuffer[addressOffset + (int)VSA2017VirtualCOM.RxPacketBit.IsPowerData];
                int singleDataOffset = addressOffset + (int)VSA2017VirtualCOM.RxPacketBit.Data;
                for (int k = 0; k < dataPoints; k++)
                {
                    if (isPowerData == 1)
                    {
                        // The four bytes form a little-endian unsigned 32-bit value, which is
                        // converted with 10·log10. For example, bytes 0x10, 0x27, 0, 0 give 10000
                        // and then 40. The reference value is subtracted, and the amplitude offset
                        // and amplitude are added. A value of 0 gives negative infinity.
                        double rawValue = 10 * Math.Log10(rxBuffer[k * 4 + singleDataOffset] + rxBuffer[k * 4 + 1 + singleDataOffset] * 256 + rxBuffer[k * 4 + 2 + singleDataOffset] * 256 * 256 + (UInt32)rxBuffer[k * 4 + 3 + singleDataOffset] * 256 * 256 * 256) - referenceValue  + _TSADongle.VSA2017Para.AmplitudeOffset;
                        rawData[k] = rawValue + _TSADongle.VSA2017Para.Amplitude;
                    }
                    else if (isPowerData == 0)
                    {
                        iPoint[k] = (Int16)(rxBuffer[k * 4 + singleDataOffset] + rxBuffer[k * 4 + 1 + singleDataOffset] * 256);
                        qPoint[k] = (Int16)(rxBuffer[k * 4 + 2 + singleDataOffset] + rxBuffer[k * 4 + 3 + singleDataOffset] * 256);
                    }
                }

                // I/Q data becomes a trace only when demodulation is Null and ScanMode is 0. In
                // any other case rawData and rawDataLength keep their previous contents.
                if (isPowerData == 0)
                {   //if true, data is IQ mode
                    if (demodulationMode == Convert.ToByte(VSA2017.DemodulationMode.Null))
                    {
                        if (_TSADongle.VSA2017Para.ScanMode == 0)
                        {   //FFT
                            rawData = FFT_Convert(_TSADongle, iPoint, qPoint, blReverse);
                            rawDataLength = VSA2017.FFTDisplayPoints;
                        }
                    }
                }
                else if (isPowerData == 1)
                {   //if true, data is magnitude
                    rawDataLength = dataPoints;
                }

                
                // Moves to the next slot of length L = rxDataLength: 0, L, 2L, and so on. When the
                // offset reaches L × RxBufferTotal it wraps back to 0.
                addressOffset = addressOffset + rxDataLength;
                if (addressOffset >= rxDataLength * VSA2017VirtualCOM.RxBufferTotal)
                {
                    addressOffset = 0;
                }
            }
            else
            {
                Console.WriteLine("error*************************************************************************");
                addressOffset = 0;
            }
        }
        
        private double[] FFT_Convert(TSADongleInfo _TSADongle, Int16[] _iPoint, Int16[] _qPoint,Boolean _blReverse)
        {
            double[] displayPoint = new double[VSA2017.PointsMaxValue];
            Complex[] caculationPoint = new Complex[VSA2017.FFTCaculationPoints];
            for (int m = 0; m < VSA2017.FFTCaculationPoints; m++)
            {
                caculationPoint[m] = new Complex(_qPoint[m] * _TSADongle.VSA2017Para.RBWFFT[m], _iPoint[m] * _TSADongle.VSA2017Para.RBWFFT[m]);
            }

            Complex[] fftResult = DSP.VSA2017.FFT_Formula(caculationPoint, VSA2017.FFTCaculationPoints);

            for (int m = 0; m < VSA2017.FFTDisplayPoints; m++)
            {
                int n = m;
                if (_blReverse)
                {
                    // With the reverse flag set, output point m takes bin N − 1 − m, where N is
                    // FFTCaculationPoints, so point 0 shows the last bin.
                    n = VSA2017.FFTCaculationPoints - m - 1;
                }
                double magValue = 20 * Math.Log10(fftResult[n].Magnitude) - _TSADongle.VSA2017Para.ReferenceValue + _TSADongle.VSA2017Para.AmplitudeOffset;
                displayPoint[m] = magValue + _TSADongle.VSA2017Para.Amplitude;
            }

            return displayPoint;
        }

        /// <summary>
        /// A packet passes only if its first 12 bytes are zero and its little-endian 16-bit length
        /// field equals ptlTxPoints * 4. For example, 256 points expect a low byte of 0x00 and a
        /// high byte of 0x04. The loop stops at the RxDataLen_HighByte position, so later bytes are
        /// not checked.
        /// </summary>
        private Boolean Is_Correct_Packet(int _offset, int _rxBufferLength, byte[] _rxBuffer, ushort _dataLength)
        {
            for (int i = 0; i < _rxBufferLength; i++)
            {
                if (i < 12)
                {
                    if (_rxBuffer[_offset + i] != 0)
                    {
                        return false;
                    }
                }
                else if (i == (int)VSA2017VirtualCOM.RxPacketBit.RxDataLen_HighByte)
                {
                    if (_dataLength != Convert.ToUInt16(_rxBuffer[_offset + (int)VSA2017VirtualCOM.RxPacketBit.RxDataLen_LowByte] + _rxBuffer[_offset + (int)VSA2017VirtualCOM.RxPacketBit.RxDataLen_HighByte] * 256))
                    {
                        return false;
                    }
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the FFT window from the current window parameter before every send. A written
        /// packet sets the next receive length to ptlTxPoints * 4 + 16, so 512 points give 2064
        /// bytes, and restarts reading at the first slot. If the write fails, both values stay
        /// unchanged and UnknowError is returned.
        /// </summary>
        private UInt16 Send_Command_Process(TSADongleInfo _TSADongle, byte _ID, UInt16 _SubID)
        {
            _TSADongle.VSA2017Para.RBWFFT = DSP.VSA2017.Make_FFT_FIR(_TSADongle.VSA2017Para.RBWWindowParameterOfFFT);

            byte[] txBuffer = new byte[VSA2017VirtualCOM.txBufferMaxSize];
            UInt16 txBufferSize = VSA2017VirtualCOM.Make_Command_Packet(_TSADongle, _ID, _SubID, ref txBuffer);
            if (Send_Command_Packet(_TSADongle.USBDongleInfo.DeviceHandle, txBuffer, txBufferSize) !=0)
            {
                rxDataLength = (curTSADongle.VSA2017Para.ptlTxPoints * 4 + 16);
                AddressOffset = 0;
                return (UInt16)VSA2017VirtualCOM.ErrorType.NoError;
            }
            return (UInt16)VSA2017VirtualCOM.ErrorType.UnknowError;
        }

        private int Send_Command_Packet(IntPtr _handle, byte[] _txBuffer, UInt16 _txBufferSize)
        {
            Win32.OVERLAPPED gOverLapped = new Win32.OVERLAPPED();
            // The transmit buffer is pinned for the write and freed once WriteFile has returned
            // (the port is not opened for overlapped I/O).
            GCHandle txBufferHandle = GCHandle.Alloc(_txBuffer, GCHandleType.Pinned);
            IntPtr txBufferIntPtr = txBufferHandle.AddrOfPinnedObject();
            int nByteWrote = 0;

            // 0x0F combines the four Win32 purge flags, aborting and clearing both the transmit
            // and receive queues. Unread packets are therefore dropped, and the caller restarts
            // the receive offset.
            Win32.Kernel.PurgeComm(_handle, 0x0F);
            int result = Win32.Kernel.WriteFile(_handle, txBufferIntPtr, _txBufferSize, ref nByteWrote, ref gOverLapped);
            txBufferHandle.Free();
            // Returns the WriteFile result, which callers treat as success when it is nonzero.
            return result;
        }

        /// <summary>
        /// Parses the file into the transmit buffer and sends it as a SendCalibrationTable command.
        /// Returns false if the file is invalid or the write fails. Unlike Send_Command_Process, it
        /// does not change rxDataLength or AddressOffset.
        /// </summary>
        public Boolean SendCalibrationFile(string _FilePath)
        {
            byte[] txBuffer = new byte[VSA2017VirtualCOM.txBufferMaxSize];
            if (ReadCalibrationFile(_FilePath,ref txBuffer))
            {
                if (Send_Calibration_File_Command_Packet(curTSADongle, ref txBuffer) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        private int Send_Calibration_File_Command_Packet(TSADongleInfo _TSADongle, ref byte[] txBuffer)
        {
            // Make_Command_Packet is given the buffer that already holds the parsed table and
            // builds the packet in that same buffer.
            UInt16 txBufferSize = VSA2017VirtualCOM.Make_Command_Packet(_TSADongle, Convert.ToByte(VSA2017VirtualCOM.CommandID.SendCalibrationTable), 0x8000, ref txBuffer);
            return Send_Command_Packet(_TSADongle.USBDongleInfo.DeviceHandle, txBuffer, txBufferSize);
        }

        /// <summary>
        /// The first row must have CalibrationParameterSize fields and each later row
        /// CalibrationTableColumnCount fields. Each field must parse as UInt16 and be at most
        /// CalibrationDataMaxValue. It is written as two little-endian bytes starting at buffer
        /// index 6, so "300" becomes 0x2C, 0x01. After the first invalid row, later rows are read
        /// but not written. Any exception, such as a non-numeric field, an empty file or a buffer
        /// overrun, returns false.
        /// </summary>
        private Boolean ReadCalibrationFile(string filePath,ref byte[] txBuffer)
        {
            try
            {
                Boolean isValid = true;
                int bufferIndex = 6;
                int rowIndex = 0;
                using StreamReader sr = new StreamReader(filePath);
                do
                {
                    String line = sr.ReadLine();
                    String[] data = line.Split(new char[] { ',' });
                    if (rowIndex == 0)
                    {
                        if (data.Length != VSA2017.CalibrationParameterSize)
                        {
                            isValid = false;
                        }
                    }
                    else
                    {
                        if (data.Length != VSA2017.CalibrationTableColumnCount)
                        {
                            isValid = false;
                        }
                    }
                    if (isValid)
                    {
                        for (int k = 0; k < data.Length; k++)
                        {
                            if (Convert.ToUInt16(data[k]) <= VSA2017.CalibrationDataMaxValue)
                            {
                                txBuffer[bufferIndex++] = Convert.ToByte(Convert.ToUInt16(data[k]) & 0xFF);
                                txBuffer[bufferIndex++] = Convert.ToByte((Convert.ToUInt16(data[k]) >> 8) & 0xFF);
                            }
                            else
                            {
                                isValid = false;
                                break;
                            }
                        }
                    }
                    rowIndex++;
                } while (!sr.EndOfStream);
                sr.Close();
                return isValid;
            }
            catch
            {
                return false;
            }
        }

    }
}

namespace DeviceManagement
{
    /// <summary>
    /// Holds the handle, serial number, VID and PID of the opened port. The default constructor
    /// gives a zero handle, an empty serial and zero IDs, which GetUSBDongleHandle stores when no
    /// port is found.
    /// </summary>
    class USBDongleInfo
    {
        public IntPtr DeviceHandle;
        public string SerialNumber;
        public UInt16 VID;
        public UInt16 PID;

        public USBDongleInfo()
        {
            DeviceHandle = IntPtr.Zero;
            SerialNumber = string.Empty;
            VID = 0;
            PID = 0;
        }

        public USBDongleInfo(IntPtr _DeviceHandle , string _SerialNumber , UInt16 _VID , UInt16 _PID)
        {
            DeviceHandle = _DeviceHandle;
            SerialNumber = _SerialNumber;
            VID = _VID;
            PID = _PID;
        }
    }
}
