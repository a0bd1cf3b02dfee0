using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using FenviVio;
using Xunit;
using static Player;

// One test a job, through MainForm and the classes it hands the work to.
public class JobTests
{
    [Fact]
    public void SecondStartHandsItsFilesToTheFirst()
    {
        var first = new TcpListener(IPAddress.Loopback, 47613);
        first.Start();
        try
        {
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "otro.mov" } });
            using (var c = first.AcceptTcpClient())
            using (var r = new StreamReader(c.GetStream()))
                Assert.Equal(Path.GetFullPath("otro.mov"), r.ReadLine());
        }
        finally { first.Stop(); }
    }
}
