/*
 * Opens the first dongle found, loads the defaults and then sets the span (centre held) and the
 * centre from the two arguments. It starts the sweep and reads three traces, printing each one's
 * highest point in Hz and dBm, and then stops the dongle. The span is set before the centre
 * because the centre's allowed range depends on the span.
 */
using System;
using TSA2018;

// Opens the dongle, sets the centre frequency and span given in Hz, and prints the peak of a few
// traces.
class Program
{
    static int Main(string[] args)
    {
        SpectrumAnalyzer analyzer = new SpectrumAnalyzer();
        if (!analyzer.GetUSBDongleHandle())
        {
            Console.WriteLine("No dongle found.");
            return 1;
        }
        Console.WriteLine("Serial number: " + analyzer.GetSerialNumber());
        analyzer.SetDefault();
        analyzer.SetSpan(Convert.ToUInt64(args[1]), true);
        analyzer.SetCenterFrequency(Convert.ToUInt64(args[0]));
        analyzer.StartDongle();
        // Sized from GetPointNumber, so the buffer holds one full trace in either mode.
        double[] trace = new double[analyzer.GetPointNumber()];
        int traceLength = 0;
        for (int i = 0; i < 3; i++)
        {
            if (!analyzer.ReceiveNewData(ref trace, ref traceLength))
            {
                Console.WriteLine("No trace.");
                continue;
            }
            int peak = 0;
            for (int k = 1; k < traceLength; k++)
            {
                if (trace[k] > trace[peak]) peak = k;
            }
            // Point k sits k steps of span/(n-1) above the start. For a start of 1.45 GHz, a 100
            // MHz span and 461 points, peak 230 gives 1.45 GHz + 230 * 100 MHz / 460 = 1.5 GHz.
            double frequency = analyzer.GetStartFrequency() + (double)peak * analyzer.GetSpan() / (traceLength - 1);
            Console.WriteLine(traceLength + " points, peak " + trace[peak].ToString("0.0") + " dBm at " + frequency.ToString("0") + " Hz");
        }
        analyzer.StopDongle();
        return 0;
    }
}
