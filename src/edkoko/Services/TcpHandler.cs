/*
 * Finds the lowest port in an inclusive range that no active TCP connection, TCP listener or UDP
 * listener on this machine holds at call time, or -1 when all are held; nothing reserves the
 * returned port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace edkoko.Services
{
  public static class TcpHandler
  {
    public static int GetAvailablePort(int portMin, int portMax)
    {
      var usedPorts = new List<int>();
      var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
      var tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();
      usedPorts.AddRange(from n in tcpConnInfoArray where n.LocalEndPoint.Port >= portMin && n.LocalEndPoint.Port <= portMax select n.LocalEndPoint.Port);
      var ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
      usedPorts.AddRange(from n in ipEndPoints where n.Port >= portMin && n.Port <= portMax select n.Port);
      ipEndPoints = ipGlobalProperties.GetActiveUdpListeners();
      usedPorts.AddRange(from n in ipEndPoints where n.Port >= portMin && n.Port <= portMax select n.Port);
      usedPorts.Sort();
      // With min 8000 and max 9000 this checks 1001 ports; with min above max it checks none.
      for (var port = portMin; port < portMax + 1; port++) {
        if (!usedPorts.Contains(port)) {
          return port;
        }
      }

      return -1;
    }
  }
}
