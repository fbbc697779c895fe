// Stands in for the official Escape from Tarkov client (EscapeFromTarkov.exe): only its
// ProductVersion matters (its last number is the client build, set by ./build).
using System;
using System.Diagnostics;
using System.Reflection;

static class Client
{
    static void Main(string[] args)
    {
        var path = Assembly.GetExecutingAssembly().Location;
        Console.WriteLine("EscapeFromTarkov stand-in " + FileVersionInfo.GetVersionInfo(path).ProductVersion + " " + string.Join(" ", args));
    }
}
