/*
 * Drives SpectrumAnalyzer end to end against a dongle whose signal is a -30 dBm carrier at 1.5
 * GHz. Most tests open through OpenAt, change one setting, read the setting back and, where a
 * trace is involved, check the carrier's frequency and level with AssertCarrier. AssertCarrier
 * uses Peak for the highest point of the next trace. Setters return the ErrorType ordinal, which
 * the constants below mirror.
 */
using System;
using System.IO;
using TSA2018;
using Xunit;

// The stand-in in stubs/ is one dongle a process: these tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SpectrumAnalyzerTests
{
    // The stand-in's carrier.
    const double CarrierFrequency = 1500000000;
    /// <summary>
    /// dBm.
    /// </summary>
    const double CarrierLevel = -30;
    /// <summary>
    /// These match VSA2017VirtualCOM.ErrorType: NoError 0, RBW_Index_Error 3,
    /// Max2112_Lowpass_Filter_Register_Error 4.
    /// </summary>
    const ushort NoError = 0;
    const ushort RbwIndexError = 3;
    const ushort LowpassFilterRegisterError = 4;

    /// <summary>
    /// The span is set before the centre. At the default 1250 MHz span, the clamp in
    /// Set_Parameter_from_Frequency allows only a 1550 MHz centre.
    /// </summary>
    static SpectrumAnalyzer OpenAt(UInt64 span)
    {
        SpectrumAnalyzer analyzer = new SpectrumAnalyzer();
        Assert.True(analyzer.GetUSBDongleHandle());
        Assert.Equal(NoError, analyzer.SetDefault());
        Assert.Equal(NoError, analyzer.SetSpan(span, true));
        Assert.Equal(NoError, analyzer.SetCenterFrequency((UInt64)CarrierFrequency));
        return analyzer;
    }

    // Frequency and level of the highest point of the next trace.
    static (double, double) Peak(SpectrumAnalyzer analyzer)
    {
        double[] trace = new double[analyzer.GetPointNumber()];
        int length = 0;
        Assert.True(analyzer.ReceiveNewData(ref trace, ref length));
        Assert.Equal(analyzer.GetPointNumber(), length);
        int peak = 0;
        for (int k = 1; k < length; k++)
        {
            if (trace[k] > trace[peak]) peak = k;
        }
        // Point k lies k * span / (length - 1) above the start; 461 points give 460 steps.
        return (analyzer.GetStartFrequency() + (double)peak * analyzer.GetSpan() / (length - 1), trace[peak]);
    }

    static void AssertCarrier(SpectrumAnalyzer analyzer, double frequency, double level)
    {
        (double peakFrequency, double peakLevel) = Peak(analyzer);
        // Allows one point step either way: span / 460, or about 217 kHz at a 100 MHz span.
        Assert.InRange(peakFrequency, frequency - analyzer.GetSpan() / 460.0, frequency + analyzer.GetSpan() / 460.0);
        Assert.InRange(peakLevel, level - 0.5, level + 0.5);
    }

    [Fact]
    public void OpensTheDongleAndReadsItsSerialNumber()
    {
        SpectrumAnalyzer analyzer = new SpectrumAnalyzer();
        // NeedToRecaptureDongle gives 1 while the handle is still zero.
        Assert.Equal(1, analyzer.GetDongleStatus());
        Assert.True(analyzer.GetUSBDongleHandle());
        Assert.Equal("STANDIN001", analyzer.GetSerialNumber());
        Assert.Equal(0, analyzer.GetDongleStatus());
    }

    [Fact]
    public void DefaultsStartTheSweepAndStopStopsIt()
    {
        SpectrumAnalyzer analyzer = new SpectrumAnalyzer();
        Assert.True(analyzer.GetUSBDongleHandle());
        Assert.Equal(NoError, analyzer.SetDefault());
        // The full band from Set_Default_Value: 925 MHz up, 1250 MHz wide.
        Assert.Equal(925000000UL, analyzer.GetStartFrequency());
        Assert.Equal(1250000000UL, analyzer.GetSpan());
        Assert.True(analyzer.GetAutoRbwStatus());
        Assert.Equal(0, analyzer.GetAmplitude());
        Assert.Equal(0, analyzer.GetDetectorTypeCurrentIndex());
        Assert.Equal(NoError, analyzer.StopDongle());
        double[] trace = new double[analyzer.GetPointNumber()];
        int length = 0;
        // A stopped dongle yields no trace until it is started again.
        Assert.False(analyzer.ReceiveNewData(ref trace, ref length));
        Assert.Equal(NoError, analyzer.StartDongle());
        Assert.True(analyzer.ReceiveNewData(ref trace, ref length));
    }

    [Fact]
    public void SetsCentreStartAndSpan()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        Assert.Equal(1500000000UL, analyzer.GetCenterFrequency());
        Assert.Equal(1450000000UL, analyzer.GetStartFrequency());
        // The centre is held, so only the start moves, to 1.4 GHz.
        Assert.Equal(NoError, analyzer.SetSpan(200000000, true));
        Assert.Equal(1500000000UL, analyzer.GetCenterFrequency());
        // The start is held at 1.4 GHz, so the centre becomes 1.4 GHz + 50 MHz.
        Assert.Equal(NoError, analyzer.SetSpan(100000000, false));
        Assert.Equal(1400000000UL, analyzer.GetStartFrequency());
        Assert.Equal(1450000000UL, analyzer.GetCenterFrequency());
        // The new band, 1.46 to 1.56 GHz, still holds the 1.5 GHz carrier.
        Assert.Equal(NoError, analyzer.SetStartFrequency(1460000000));
        Assert.Equal(1510000000UL, analyzer.GetCenterFrequency());
        AssertCarrier(analyzer, CarrierFrequency, CarrierLevel);
        Assert.Equal(NoError, analyzer.SetFullSpan());
        Assert.Equal(925000000UL, analyzer.GetStartFrequency());
        Assert.Equal(1250000000UL, analyzer.GetSpan());
    }

    [Fact]
    public void ClampsFrequenciesAndSpanToTheBand()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        // With a 100 MHz span, the centre is clamped to 975 MHz, which puts the start at the band
        // edge.
        analyzer.SetCenterFrequency(0);
        Assert.Equal(925000000UL, analyzer.GetStartFrequency());
        // The start is clamped to 2075 MHz, so start plus span meets the 2175 MHz edge.
        analyzer.SetStartFrequency(UInt64.MaxValue);
        Assert.Equal(2175000000UL, analyzer.GetStartFrequency() + analyzer.GetSpan());
        // The span is clamped to 1250 MHz, which forces the held centre to 1550 MHz and the start
        // to 925 MHz.
        analyzer.SetSpan(UInt64.MaxValue, true);
        Assert.Equal(925000000UL, analyzer.GetStartFrequency());
        Assert.Equal(1250000000UL, analyzer.GetSpan());
    }

    [Fact]
    public void AmplitudeKeepsTheCarrierLevelAndTheOffsetMovesIt()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        // The reference level only changes PA gain, so the carrier still reads -30 dBm.
        Assert.Equal(NoError, analyzer.SetAmplitude(-20));
        Assert.Equal(-20, analyzer.GetAmplitude());
        AssertCarrier(analyzer, CarrierFrequency, CarrierLevel);
        // Clamped to the lowest setting, -30.
        Assert.Equal(NoError, analyzer.SetAmplitude(-100));
        Assert.Equal(-30, analyzer.GetAmplitude());
        Assert.Equal(NoError, analyzer.SetAmplitudeOffset(5));
        Assert.Equal(5, analyzer.GetAmplitudeOffset());
        AssertCarrier(analyzer, CarrierFrequency, CarrierLevel + 5);
    }

    [Fact]
    public void SetsAutoAndManualRbwInPllMode()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        Assert.Equal(new[] { "10kHz", "30kHz", "100kHz", "300kHz", "1MHz", "3MHz" }, analyzer.GetRbwDesc());
        // 100 MHz over 460 steps wants the 300 kHz RBW.
        Assert.Equal(3, analyzer.GetRbwCurrentIndex());
        // Choosing an index by hand turns auto RBW off.
        Assert.Equal(NoError, analyzer.SetManulRbw(1));
        Assert.Equal(1, analyzer.GetRbwCurrentIndex());
        Assert.False(analyzer.GetAutoRbwStatus());
        Assert.Equal(NoError, analyzer.SetAutoRbw());
        Assert.Equal(3, analyzer.GetRbwCurrentIndex());
        Assert.True(analyzer.GetAutoRbwStatus());
    }

    [Fact]
    public void EveryFftWindowReadsTheCarrierAtItsLevel()
    {
        // 1 MHz is raised to 4.6 MHz, which selects FFT mode.
        SpectrumAnalyzer analyzer = OpenAt(1000000);
        Assert.Equal(new[] { "15kHz", "30kHz", "60kHz", "120kHz" }, analyzer.GetRbwDesc());
        for (int rbwIndex = 0; rbwIndex < 4; rbwIndex++)
        {
            Assert.Equal(NoError, analyzer.SetManulRbw(rbwIndex));
            Assert.Equal(rbwIndex, analyzer.GetRbwCurrentIndex());
            AssertCarrier(analyzer, CarrierFrequency, CarrierLevel);
        }
        Assert.Equal(NoError, analyzer.SetAutoRbw());
        // Auto returns to window parameter 1, shown as index 0.
        Assert.Equal(0, analyzer.GetRbwCurrentIndex());
    }

    [Fact]
    public void RejectsAnRbwIndexAboveTheList()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        // Six PLL RBWs span indexes 0-5, so 6 is out of range.
        Assert.Equal(RbwIndexError, analyzer.SetManulRbw(6));
        analyzer.SetSpan(1000000, true);
        // In FFT mode there are only four RBWs, so an index that is valid in PLL mode is refused
        // here.
        Assert.Equal(RbwIndexError, analyzer.SetManulRbw(4));
    }

    [Fact]
    public void SetsTheClock()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        string[] clocks = analyzer.GetClockModeDesc();
        Assert.Equal(8, clocks.Length);
        // 20 MHz / 4.
        Assert.Equal("XTAL/4 (5MHz)", clocks[3]);
        Assert.Equal(0, analyzer.GetClockModeCurrentIndex());
        Assert.Equal(NoError, analyzer.SetClock(3));
        Assert.Equal(3, analyzer.GetClockModeCurrentIndex());
    }

    [Fact]
    public void SetsExternalIqAndItsLowpassFilter()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        string[] bandwidths = analyzer.GetLowpassFilterBandwidthOfExternalIQ();
        Assert.Equal("4MHz", bandwidths[0]);
        // 4 MHz + 5 * 145 kHz.
        Assert.Equal("4.725MHz", bandwidths[5]);
        Assert.Equal(NoError, analyzer.SetIQ(true, 5));
        Assert.True(analyzer.IsExternalIQ());
        Assert.Equal(5, analyzer.GetLowpassFilterBandwidthCurrentIndex());
        // One past the last entry.
        Assert.Equal(LowpassFilterRegisterError, analyzer.SetIQ(true, bandwidths.Length));
        Assert.Equal(NoError, analyzer.SetIQ(false, 0));
        Assert.False(analyzer.IsExternalIQ());
        // 28 is the default register, 40, minus 12.
        Assert.Equal(28, analyzer.GetLowpassFilterBandwidthCurrentIndex());
    }

    [Fact]
    public void SetsTheTrigger()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        Assert.Equal(NoError, analyzer.SetTrigger(true));
        Assert.True(analyzer.TriggerIsOn());
        Assert.Equal(NoError, analyzer.SetTrigger(false));
        Assert.False(analyzer.TriggerIsOn());
        // Each command pins its transmit buffer only while it is written.
        for (int i = 0; i < 100; i++)
        {
            analyzer.SetTrigger(false);
        }
        GC.Collect();
        // A hundred commands leave at most 50 pinned objects after a collection, so transmit
        // buffers do not stay pinned.
        Assert.InRange(GC.GetGCMemoryInfo().PinnedObjectsCount, 0, 50);
    }

    [Fact]
    public void SetsTheDetectorAndFallsBackToSampleAbove4()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        Assert.Equal(new[] { "Sample", "Average", "Max", "Min", "Normal" }, analyzer.GetDetectorTypeDesc());
        Assert.Equal(NoError, analyzer.SetDetectorType(4));
        Assert.Equal(4, analyzer.GetDetectorTypeCurrentIndex());
        Assert.Equal(NoError, analyzer.SetDetectorType(5));
        // Index 5 lies past Normal and falls back to Sample.
        Assert.Equal(0, analyzer.GetDetectorTypeCurrentIndex());
    }

    [Fact]
    public void FrequencyOffsetMovesTheCarrier()
    {
        // FFT span of 4.6 MHz, so the tolerance is 10 kHz, tighter than the 100 kHz offset.
        SpectrumAnalyzer analyzer = OpenAt(1000000);
        Assert.Equal(NoError, analyzer.SetFrequencyOffset(100000));
        Assert.Equal(100000, analyzer.GetFrequencyOffset());
        AssertCarrier(analyzer, CarrierFrequency + 100000, CarrierLevel);
    }

    [Fact]
    public void SweepTimeReadsBackAsSetAndNeverShortens()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        UInt64 shortest = analyzer.GetSweepTime();
        Assert.Equal(NoError, analyzer.SetSweepTime(1000000));
        // In PLL mode, 1 s gives 2169 µs a point and reads back as 2169 * 461 = 999,909 µs.
        Assert.InRange(analyzer.GetSweepTime(), 999000UL, 1001000UL);
        // A 1 µs request rounds to a period shorter than the default, and the test expects the
        // shortest time back.
        Assert.Equal(NoError, analyzer.SetSweepTime(1));
        Assert.Equal(shortest, analyzer.GetSweepTime());
    }

    [Fact]
    public void ReceivesPowerAndFftTracesWithTheCarrier()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        // In PLL mode the point count is FFTDisplayPoints.
        Assert.Equal(461, analyzer.GetPointNumber());
        AssertCarrier(analyzer, CarrierFrequency, CarrierLevel);
        analyzer.SetSpan(1000000, true);
        // FFT mode also reports 461 points.
        Assert.Equal(461, analyzer.GetPointNumber());
        AssertCarrier(analyzer, CarrierFrequency, CarrierLevel);
    }

    [Fact]
    public void ReceiveRingWrapsAfterItsLastSlot()
    {
        SpectrumAnalyzer analyzer = OpenAt(1000000);
        // Nine reads go twice round the ring of four slots.
        for (int i = 0; i < 9; i++)
        {
            AssertCarrier(analyzer, CarrierFrequency, CarrierLevel);
        }
    }

    [Fact]
    public void SendsACalibrationFileAndRefusesABadOne()
    {
        SpectrumAnalyzer analyzer = OpenAt(100000000);
        string file = Path.GetTempFileName();
        // A header row of four parameters, then rows of a frequency and four corrections: five
        // columns.
        File.WriteAllText(file, "1,2,3,4\n1000,10,20,30,40\n2000,11,21,31,41\n");
        Assert.True(analyzer.SendCalibrationFile(file));
        // A data row with only four columns.
        File.WriteAllText(file, "1,2,3,4\n1000,10,20,30\n");
        Assert.False(analyzer.SendCalibrationFile(file));
        // 40000 is above CalibrationDataMaxValue, 32767.
        File.WriteAllText(file, "1,2,3,4\n1000,10,20,30,40000\n");
        Assert.False(analyzer.SendCalibrationFile(file));
        File.Delete(file);
        // The file no longer exists.
        Assert.False(analyzer.SendCalibrationFile(file));
    }

    [Fact]
    public void SettersReportAnErrorWhenTheDongleIsNotOpen()
    {
        SpectrumAnalyzer analyzer = new SpectrumAnalyzer();
        // Nothing is opened here, so every setter should report an error.
        Assert.NotEqual(NoError, analyzer.SetCenterFrequency(1500000000));
        Assert.NotEqual(NoError, analyzer.StartDongle());
    }
}
