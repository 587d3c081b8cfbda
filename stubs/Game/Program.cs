// Stand-in for the game (Survival_Project.exe) that the launcher's start button starts; the game is not here.
// It only records that it was started: one line, printed and written to started.txt beside itself.
using System;
using System.IO;

namespace SPGameStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var line = $"Survival_Project stand-in started at {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), line + Environment.NewLine);
        }
    }
}
