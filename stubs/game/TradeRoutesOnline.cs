// Stand-in for the game itself (TradeRoutesOnline.exe): it only records that it was started,
// one line a start in started.txt beside the exe, so that Play can be seen to work.
using System;
using System.IO;
using System.Reflection;

static class TradeRoutesOnline
{
    static void Main(string[] args)
    {
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        File.AppendAllText(Path.Combine(dir, "started.txt"), DateTime.Now.ToString("s") + " " + string.Join(" ", args) + "\n");
    }
}
