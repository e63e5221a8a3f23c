// Stand-in for the Blob Install Manager (BlobInstallMgr.exe) that BlobInstaller
// downloads and starts: it only shows that it ran, with a line on standard
// output and the file BlobInstallMgr.ran in its working folder.
using System;
using System.IO;

namespace BlobInstallMgr
{
    static class Program
    {
        static void Main()
        {
            string  msg = "Blob Install Manager ran in " + Environment.CurrentDirectory;

            Console.WriteLine(msg);
            File.WriteAllText("BlobInstallMgr.ran", msg);
        }
    }
}
