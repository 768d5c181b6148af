using System;
using System.Threading;
using QUANOTRA;

// Opens the buzzer and the magnetic card reader, waits for one swipe, prints its tracks and beeps.
static class Example
{
    static int Main()
    {
        var mag = new MagClass();
        var swiped = new ManualResetEvent(false);
        mag.OnMagCardRead += (s, e) => swiped.Set();
        if (!Buzzer.Open() || !mag.Open())
        {
            Console.WriteLine("Cannot open the buzzer or the magnetic card reader.");
            return 1;
        }
        Console.WriteLine("Swipe a card...");
        swiped.WaitOne();
        Console.WriteLine("Track 1: " + mag.Mag1Data);
        Console.WriteLine("Track 2: " + mag.Mag2Data);
        Console.WriteLine("Track 3: " + mag.Mag3Data);
        Buzzer.SoundOut(new ushort[] { 1, 3400, 100, 40 });
        mag.Close();
        Buzzer.Close();
        return 0;
    }
}
