// Стенд-ин сервера лицензий QuaviBex: всегда отказывает. Любой запрос получает HTTP 403 и JSON {"errorCode":"...","error":"..."}.
// Слушает только 127.0.0.1, порт — первый аргумент командной строки (по умолчанию 5071, как в license_client.json).
// Билетов и токенов не выдаёт: лицензию он не даёт никому.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
    public static class Program
    {
        public const int DefaultPort = 5071;

        private const string RefusalJson =
            "{\"errorCode\":\"license-refused\",\"error\":\"Сервер лицензий отклонил запрос: это стенд-ин, он отказывает всем.\"}";

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            Start(port);
            Console.WriteLine("Стенд-ин сервера лицензий (всегда 403) слушает http://127.0.0.1:" + port + "/. Ctrl+C — остановить.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            _ = Task.Run(() => ServeAsync(listener));
            return listener;
        }

        private static async Task ServeAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                var body = Encoding.UTF8.GetBytes(RefusalJson);
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
