// Stand-in for the game executable: `dotnet run --project stubs/Game -- [--headless]`. Reads typed
// lines from standard input and keeps running (at the end of input too) until `quit`.
using System.Diagnostics;
using System.Threading;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new GameHost();
            host.Start();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) host.Type(line);
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            for (long frame = 1; !host.Exited; frame++)
            {
                host.Tick();
                long due = (long)(frame * GameHost.FrameTime * 1000);
                long now = clock.ElapsedMilliseconds;
                if (due > now) Thread.Sleep((int)(due - now));
            }
            return 0;
        }
    }
}
