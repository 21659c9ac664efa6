// Stand-in for the Norvonex World game client, which can't be had here: it only records its start
// in client.log in its working folder, which the launcher sets to the install folder.
using System;
using System.IO;

internal static class NorvonexWorld
{
    private static void Main()
    {
        File.AppendAllText("client.log", "Client started " + DateTime.Now.ToString("u") + Environment.NewLine);
    }
}
