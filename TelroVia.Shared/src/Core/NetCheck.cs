/*
 * Tells a failed request apart for the user: with no network interface up the message says so,
 * otherwise the caller's own text (site unreachable, timeout) is shown.
 */
using System.Net.NetworkInformation;
using TelroVia.Ui;

namespace TelroVia.Core;

public static class NetCheck
{
    /// <summary>True when some non-loopback, non-tunnel interface is up.</summary>
    public static bool HasNetworkNow()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));
        }
        catch (NetworkInformationException) { return true; }
    }

    /// <summary>The message for a failed request: siteText when there is a network, else "no internet".</summary>
    public static string FailureText(string siteText, bool hasNetwork) =>
        hasNetwork ? siteText : L.T("به اینترنت وصل نیستی؛ اتصال شبکه را چک کن و دوباره امتحان کن");
}
