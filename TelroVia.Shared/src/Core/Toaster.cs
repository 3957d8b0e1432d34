/*
 * Shows action-center toasts by calling WinRT through raw combase exports and hand-declared COM
 * interfaces, and writes the user-registry entries those toasts rely on. Register writes the
 * notification identity under the Aumid key and, when the notifier executable exists, a link
 * protocol that launches it with --open. Show loads the toast XML into a WinRT XmlDocument, gets a
 * toast from the notification factory and hands it to a notifier created for the same Aumid. Every
 * WinRT string passes through WithString, which frees the HSTRING after use.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelroVia.Core;

/// <summary>Windows action-center toasts via WinRT, from our own .exe.</summary>
/// <remarks>
/// We deliberately do NOT use any WinRT .NET-projection package: this goes through
/// the raw activation factories with hand-declared IIDs.
///
/// The toast is shown under a fixed AppUserModelId, registered under
/// HKCU\Software\Classes\AppUserModelId with its display name and, when present,
/// its icon.
///
/// Display name is "eBooster".
///
/// The protocol stays "ebooster:" so every toast ever fired keeps working.
/// Steps:
/// 1. raw activation of an XmlDocument
/// 2. IXmlDocumentIO.LoadXml → a valid toast document
/// 3. QueryInterface for IID Windows.Data.Xml.Dom.IXmlDocument
/// 4. ToastNotificationFactory.CreateToastNotification → toast
/// 5. ToastNotificationManagerStatics.CreateToastNotifierWithId(AUMID) → notifier
/// 6. notifier.Show → the toast is delivered
/// </remarks>
public static class Toaster
{
    /// <summary>
    /// Used both as the registry key name in Register and as the identity passed to
    /// CreateToastNotifierWithId, so the two must stay equal.
    /// </summary>
    public const string Aumid  = "eBooster.Notify";
    public const string Scheme = "ebooster";

    [DllImport("combase.dll")]
    static extern int RoInitialize(int type);

    /// <summary>Keeps the AUMID and the protocol registered. Idempotent: it writes the same
    /// values again and creates or deletes nothing else.</summary>
    public static void Register(string dir)
    {
        // CreateSubKey opens the key if it exists or creates it, so repeated calls overwrite the
        // same values.
        using (var r = Registry.CurrentUser
            .CreateSubKey(@"Software\Classes\AppUserModelId\" + Aumid))
        {
            r.SetValue("DisplayName", "eBooster");
            var icon = System.IO.Path.Combine(dir, "notify.png");
            // A missing icon file leaves any earlier IconUri value in place rather than removing
            // it.
            if (System.IO.File.Exists(icon)) r.SetValue("IconUri", icon);
        }
        var exe = System.IO.Path.Combine(dir, "eBoosterNotify.exe");
        if (!System.IO.File.Exists(exe)) return;   // portable copy: no protocol is written for a missing notifier
        using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        k.SetValue("", "URL:eBooster");
        // An empty "URL Protocol" value is what marks the key as a URL protocol handler for the
        // shell.
        k.SetValue("URL Protocol", "");
        using var cmd = k.CreateSubKey(@"shell\open\command");
        // The path is quoted so a directory containing spaces stays a single argument.
        cmd.SetValue("", $"\"{exe}\" --open");
    }

    #region WinRT

    [DllImport("combase.dll")]
    static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string source, int length, out nint hstring);

    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    static extern int RoActivateInstance(nint classId, out nint instance);

    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);

    [ComImport, Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IXmlDocumentIO
    {
        /// <summary>
        /// These three methods fill the IInspectable slots of the vtable, so the method below lands
        /// at the slot index WinRT expects; removing or reordering them would call the wrong
        /// method.
        /// </summary>
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void LoadXml(nint xml);
    }

    [ComImport, Guid("04124B20-82C6-4229-B109-FD9ED4662B53"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationFactory
    {
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void CreateToastNotification(nint xmlDocument, out nint toast);
    }

    [ComImport, Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationManagerStatics
    {
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        /// <summary>
        /// Declared before CreateToastNotifierWithId only to keep the vtable order, even though
        /// Show never calls it.
        /// </summary>
        void CreateToastNotifier(out IToastNotifier notifier);
        void CreateToastNotifierWithId(nint applicationId, out IToastNotifier notifier);
    }

    [ComImport, Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotifier
    {
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void Show(nint toast);
    }
    #endregion

    /// <summary>Fire a toast. <paramref name="xml"/> is the full <c>&lt;toast&gt;…&lt;/toast&gt;</c> document.</summary>
    public static void Show(string xml)
    {
        // 1 asks for the multithreaded apartment; the result is not checked.
        RoInitialize(1);
        var doc = Activate("Windows.Data.Xml.Dom.XmlDocument");
        // Stays zero until QueryInterface succeeds, so the finally block only releases a pointer
        // that was actually obtained.
        var raw = nint.Zero;
        try
        {
            // LoadXml fails if the XML is not valid.
            var o = Marshal.GetObjectForIUnknown(doc);
            WithString(xml, h => ((IXmlDocumentIO)o).LoadXml(h));
            // Windows.Data.Xml.Dom.IXmlDocument, what CreateToastNotification expects.
            var iid = new Guid("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
            // Throws before raw is used if the document does not expose the interface.
            Marshal.ThrowExceptionForHR(
                Marshal.QueryInterface(doc, in iid, out raw));

            // Factory returns a wrapper and has already released its own raw pointer.
            var fac = Factory("Windows.UI.Notifications.ToastNotification", typeof(IToastNotificationFactory).GUID);
            ((IToastNotificationFactory)fac).CreateToastNotification(raw, out var toast);
            try
            {
                var mgr = (IToastNotificationManagerStatics)Factory(
                    "Windows.UI.Notifications.ToastNotificationManager", typeof(IToastNotificationManagerStatics).GUID);
                IToastNotifier? n = null;
                // n is assigned inside the lambda, which runs synchronously before Show is called.
                WithString(Aumid, h => mgr.CreateToastNotifierWithId(h, out n!));
                n!.Show(toast);
            }
            finally { Marshal.Release(toast); }
        }
        finally
        {
            if (raw != nint.Zero) Marshal.Release(raw);
            // doc came from RoActivateInstance with a reference owned here, so it is released even
            // when loading or showing throws.
            Marshal.Release(doc);
        }
    }

    /// <summary>IInspectable → raw WinRT object.</summary>
    static nint Activate(string type)
    {
        var p = nint.Zero;
        WithString(type, h => Marshal.ThrowExceptionForHR(RoActivateInstance(h, out p)));
        return p;
    }

    static object Factory(string type, Guid iid)
    {
        var p = nint.Zero;
        WithString(type, h => Marshal.ThrowExceptionForHR(RoGetActivationFactory(h, ref iid, out p)));
        // GetObjectForIUnknown takes its own reference, so releasing p balances the one from
        // RoGetActivationFactory while the wrapper keeps the factory alive.
        try { return Marshal.GetObjectForIUnknown(p); }
        finally { Marshal.Release(p); }
    }

    static void WithString(string s, Action<nint> use)
    {
        // The length is passed explicitly so the HSTRING covers the whole string, and the finally
        // deletes it even if use throws.
        Marshal.ThrowExceptionForHR(WindowsCreateString(s, s.Length, out var h));
        try { use(h); }
        finally { WindowsDeleteString(h); }
    }
}
