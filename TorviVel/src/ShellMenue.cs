using System.Runtime.InteropServices;

namespace TorviVel;

/// <summary>
/// Das echte Rechtsklickmenü des Windows-Explorers (Senden an, Öffnen mit …) für Dateien eines Ordners
/// und das Eigenschaften-Fenster von Windows.
/// </summary>
internal static class ShellMenue
{
    private const int WM_DRAWITEM = 0x002B;
    private const int WM_MEASUREITEM = 0x002C;
    private const int WM_INITMENUPOPUP = 0x0117;
    private const int WM_MENUCHAR = 0x0120;
    private const uint TPM_RIGHTBUTTON = 0x0002;
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint CMF_NORMAL = 0;
    private const uint CMIC_MASK_UNICODE = 0x00004000;
    private const uint CMIC_MASK_PTINVOKE = 0x20000000;
    private const uint SHOP_FILEPATH = 2;
    private const int SW_SHOWNORMAL = 1;
    private const uint ErsteNummer = 1;

    // Nur solange das Menü offen ist: die Erweiterungen zeichnen ihre Untermenüs selbst.
    private static IContextMenu2? menue2;
    private static IContextMenu3? menue3;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHParseDisplayName(string name, nint bindung, out nint pidl, uint sfgaoEin, out uint sfgaoAus);
    [DllImport("shell32.dll")] private static extern int SHBindToParent(nint pidl, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellFolder ordner, out nint letzte);
    [DllImport("shell32.dll")] private static extern nint ILFindLastID(nint pidl);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool SHObjectProperties(nint hwnd, uint art, string name, string? seite);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menue);
    [DllImport("user32.dll")] private static extern uint TrackPopupMenuEx(nint menue, uint flags, int x, int y, nint hwnd, nint tpm);

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        void ParseDisplayName(nint hwnd, nint bindung, [MarshalAs(UnmanagedType.LPWStr)] string name, out uint gelesen, out nint pidl, ref uint attribute);
        void EnumObjects(nint hwnd, uint flags, out nint liste);
        void BindToObject(nint pidl, nint bindung, ref Guid riid, out nint objekt);
        void BindToStorage(nint pidl, nint bindung, ref Guid riid, out nint objekt);
        [PreserveSig] int CompareIDs(nint art, nint pidl1, nint pidl2);
        void CreateViewObject(nint hwnd, ref Guid riid, out nint objekt);
        void GetAttributesOf(uint anzahl, [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, ref uint attribute);
        void GetUIObjectOf(nint hwnd, uint anzahl, [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, ref Guid riid, nint reserviert, [MarshalAs(UnmanagedType.Interface)] out object objekt);
    }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(nint menue, uint stelle, uint erste, uint letzte, uint flags);
        [PreserveSig] int InvokeCommand(ref Befehl befehl);
        [PreserveSig] int GetCommandString(nuint nummer, uint art, nint reserviert, nint name, uint laenge);
    }

    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(nint menue, uint stelle, uint erste, uint letzte, uint flags);
        [PreserveSig] int InvokeCommand(ref Befehl befehl);
        [PreserveSig] int GetCommandString(nuint nummer, uint art, nint reserviert, nint name, uint laenge);
        [PreserveSig] int HandleMenuMsg(uint msg, nint w, nint l);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(nint menue, uint stelle, uint erste, uint letzte, uint flags);
        [PreserveSig] int InvokeCommand(ref Befehl befehl);
        [PreserveSig] int GetCommandString(nuint nummer, uint art, nint reserviert, nint name, uint laenge);
        [PreserveSig] int HandleMenuMsg(uint msg, nint w, nint l);
        [PreserveSig] int HandleMenuMsg2(uint msg, nint w, nint l, out nint ergebnis);
    }

    /// <summary>CMINVOKECOMMANDINFOEX</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Befehl
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd, lpVerb, lpParameters, lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon, lpTitle, lpVerbW, lpParametersW, lpDirectoryW, lpTitleW;
        public Point ptInvoke;
    }

    /// <summary>Gibt die Menünachrichten an die Erweiterungen im offenen Menü weiter; true = erledigt.</summary>
    public static bool Nachricht(ref Message m)
    {
        if (m.Msg is not (WM_INITMENUPOPUP or WM_DRAWITEM or WM_MEASUREITEM or WM_MENUCHAR)) return false;
        if (menue3 is not null)
        {
            if (menue3.HandleMenuMsg2((uint)m.Msg, m.WParam, m.LParam, out nint ergebnis) != 0) return false;
            m.Result = ergebnis;
            return true;
        }
        if (menue2 is null || m.Msg == WM_MENUCHAR || menue2.HandleMenuMsg((uint)m.Msg, m.WParam, m.LParam) != 0) return false;
        m.Result = m.Msg == WM_INITMENUPOPUP ? 0 : 1;
        return true;
    }

    /// <summary>Zeigt das Explorer-Menü für Dateien und Ordner eines gemeinsamen Ordners am Bildschirmpunkt.</summary>
    public static void Zeigen(nint hwnd, string[] pfade, Point bildschirm)
    {
        if (pfade.Length == 0) return;
        var ganze = new List<nint>();
        IShellFolder? ordner = null;
        IContextMenu? menue = null;
        nint liste = 0;
        try
        {
            foreach (string p in pfade)
            {
                Marshal.ThrowExceptionForHR(SHParseDisplayName(p, 0, out nint pidl, 0, out _));
                ganze.Add(pidl);
            }
            var kinder = new nint[ganze.Count];
            Guid iidOrdner = typeof(IShellFolder).GUID, iidMenue = typeof(IContextMenu).GUID;
            Marshal.ThrowExceptionForHR(SHBindToParent(ganze[0], ref iidOrdner, out ordner, out kinder[0]));
            for (int i = 1; i < kinder.Length; i++) kinder[i] = ILFindLastID(ganze[i]);
            ordner.GetUIObjectOf(hwnd, (uint)kinder.Length, kinder, ref iidMenue, 0, out object o);
            menue = (IContextMenu)o;
            liste = CreatePopupMenu();
            Marshal.ThrowExceptionForHR(menue.QueryContextMenu(liste, 0, ErsteNummer, 0x7FFF, CMF_NORMAL));
            menue3 = menue as IContextMenu3;
            menue2 = menue as IContextMenu2;
            uint nr = TrackPopupMenuEx(liste, TPM_RETURNCMD | TPM_RIGHTBUTTON, bildschirm.X, bildschirm.Y, hwnd, 0);
            menue3 = null; menue2 = null;
            if (nr < ErsteNummer) return;       // nichts gewählt
            var b = new Befehl
            {
                cbSize = Marshal.SizeOf<Befehl>(), fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE, hwnd = hwnd,
                lpVerb = (nint)(nr - ErsteNummer), lpVerbW = (nint)(nr - ErsteNummer), nShow = SW_SHOWNORMAL, ptInvoke = bildschirm,
            };
            Marshal.ThrowExceptionForHR(menue.InvokeCommand(ref b));
        }
        finally
        {
            menue3 = null; menue2 = null;
            if (liste != 0) DestroyMenu(liste);
            if (menue is not null) Marshal.ReleaseComObject(menue);
            if (ordner is not null) Marshal.ReleaseComObject(ordner);
            foreach (nint pidl in ganze) Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>Das Eigenschaften-Fenster von Windows für eine Datei, einen Ordner oder ein Laufwerk.</summary>
    public static void Eigenschaften(nint hwnd, string pfad) => SHObjectProperties(hwnd, SHOP_FILEPATH, pfad, null);
}
