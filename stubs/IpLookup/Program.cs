// A plain stand-in for the IP lookup service that Server asks for a guest's country (ipwhois.app), which can't
// be reached from here. Usage: IpLookup <address> <table file>, the address an http://127.0.0.1:PORT/PATH/ prefix;
// the table holds one line an IP: "ip country_code". GET <address><ip> is answered as the real service does:
// {"ip":…,"success":true,"country_code":…} for an IP in the table, {"ip":…,"success":false,"message":…} for another.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;

string address = args[0];
var countries = new Dictionary<string, string>();
foreach (string line in File.ReadAllLines(args[1]))
{
    string[] cells = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (cells.Length == 2)
        countries[cells[0]] = cells[1];
}

var listener = new HttpListener();
listener.Prefixes.Add(address);
listener.Start();
Console.WriteLine($"IP lookup stand-in at {address}");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string ip = context.Request.Url.AbsolutePath.Substring(new Uri(address).AbsolutePath.Length);
    object answer = countries.TryGetValue(ip, out string country)
        ? new { ip, success = true, country_code = country }
        : new { ip, success = false, message = "Invalid IP address" };
    byte[] body = JsonSerializer.SerializeToUtf8Bytes(answer);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
