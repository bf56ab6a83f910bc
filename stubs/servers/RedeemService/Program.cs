// Stand-in for the redeem web service, which can't be had here. It is a key check, and it stays in
// force: this stand-in accepts no code. Every key gets "invalid_key" and every confirm
// "unknown_claim"; no setting, date or start makes a code valid.
using System;
using System.Net;
using System.Text;

namespace RedeemService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BRC_REDEEM_PORT");
            if (string.IsNullOrEmpty(port)) port = "5080";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Redeem service stand-in listening on http://127.0.0.1:" + port + "/ (it accepts no code)");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply = context.Request.QueryString["action"] == "confirm"
                    ? "{\"success\":false,\"error\":\"unknown_claim\"}"
                    : "{\"success\":false,\"error\":\"invalid_key\"}";
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                try
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                    // The caller left before the reply (a game closed mid-request); serve the next one.
                }
            }
        }
    }
}
