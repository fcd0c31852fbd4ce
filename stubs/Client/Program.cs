// Stand-in for the F4 client, which is another program and can't be had here. The setup puts it in
// as F4.exe and starts it; it appends a line to client-started.txt in its working directory and exits,
// so a run shows that it was started.
using System;
using System.IO;

namespace F4Client
{
    static class Program
    {
        static void Main()
        {
            File.AppendAllText("client-started.txt", DateTime.Now.ToString("o") + Environment.NewLine);
        }
    }
}
