// Stand-in for the two internet servers that BlobInstaller names: the file
// server it downloads the Blob Install Manager and libraries from, and the web
// analytics collector. Serves the files of a folder over HTTP on 127.0.0.1
// (HEAD and GET, 404 for what it lacks) and answers a POST with 200, writing
// its body as a line to standard output.
//
// usage: BlobServer <folder> <port>
using System;
using System.IO;
using System.Net;

namespace BlobServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener    listener = new HttpListener();

            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("serving " + args[0] + " on port " + args[1]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                string path = Path.Combine(args[0], Path.GetFileName(context.Request.Url.AbsolutePath));

                if (context.Request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        Console.WriteLine(reader.ReadToEnd());
                }
                else if (File.Exists(path))
                {
                    byte[] bytes = File.ReadAllBytes(path);

                    response.ContentLength64 = bytes.Length;
                    if (context.Request.HttpMethod == "GET")
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }

                response.Close();
            }
        }
    }
}
