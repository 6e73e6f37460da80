// Stand-in for the Brivetro service that the add-in's link (Legatura) talks to. The account key
// is a licence key and only the service can accept one; this stand-in holds no valid key, so it
// refuses every request with 401 and a JSON error body, as the service does for an unknown key.
// Usage: Serviciu.exe <port>, then DALTELOR_SERVER=http://127.0.0.1:<port>.
using System.Net;
using System.Text;

var ascultator = new HttpListener();
ascultator.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
ascultator.Start();
Console.WriteLine($"serviciul de proba asculta pe http://127.0.0.1:{args[0]}/ si refuza orice cheie");
byte[] corp = Encoding.UTF8.GetBytes("{\"eroare\":\"cheie\",\"mesaj\":\"cheia nu e recunoscuta\"}");
while (true)
{
    var c = ascultator.GetContext();
    Console.WriteLine($"{c.Request.HttpMethod} {c.Request.RawUrl} -> 401");
    c.Response.StatusCode = 401;
    c.Response.ContentType = "application/json; charset=utf-8";
    c.Response.ContentLength64 = corp.Length;
    c.Response.OutputStream.Write(corp, 0, corp.Length);
    c.Response.Close();
}
