/*
 * Holds the UI text for English and Turkish as read-only properties, each choosing its string from
 * the current language. Switching the language raises one change notification covering all of
 * them, so bound controls refresh at once.
 */
using System.ComponentModel;

namespace DalraVia.App;

/// <summary>
/// Centralized real-time observable localization dictionary for English and Turkish.
/// UI elements can bind to properties on this store
/// to update text instantly on language selection change.
/// </summary>
public sealed class LocalizationStore : INotifyPropertyChanged
{
    /// <summary>
    /// Holds only "en" or "tr" and starts as English.
    /// </summary>
    private string _lang = "en";

    public string CurrentLanguage
    {
        get => _lang;
        set
        {
            // The comparison is ordinal on the raw value, before normalization: setting "TR" while
            // English is active stores "en" again and still raises the notification, since only
            // the exact string "tr" selects Turkish.
            if (_lang == value) return;
            _lang = value == "tr" ? "tr" : "en";
            // An empty property name tells WPF bindings that every property on this object
            // changed, so each label is re-read from this single notification.
            OnPropertyChanged(string.Empty); // Update all properties
        }
    }

    /// <summary>
    /// Every translated property reads this flag on each get, so no text is cached and a language
    /// change shows up on the next read.
    /// </summary>
    public bool IsTurkish => _lang == "tr";

    // Branding & Header
    public string HeaderSubtitle => IsTurkish ? "PC TELEMETRİ KÖPRÜSÜ · OTURUM 1" : "PC TELEMETRY BRIDGE · SESSION 1";

    // Status & Mode
    public string StatusActive => IsTurkish ? "AKTİF" : "ACTIVE";
    public string StatusWaiting => IsTurkish ? "SİM BEKLENİYOR" : "WAITING FOR SIM";
    public string StatusError => IsTurkish ? "PORT HATASI" : "PORT ERROR";

    public string ModeLabel => IsTurkish ? "SİMÜLATÖR KAYNAĞI" : "SIMULATOR SOURCE";
    public string ModeAuto => IsTurkish ? "Otomatik Algıla (ETS2 / ATS / Assetto Corsa / Forza / F1 / My Summer Car)" : "Auto-Detect (ETS2 / ATS / Assetto Corsa / Forza / F1 / My Summer Car)";
    /// <summary>
    /// Some entries return identical text in both languages but still branch on IsTurkish, so
    /// translating them means editing only one side.
    /// </summary>
    public string ModeMockTruck => IsTurkish ? "Mock · Euro Truck Simulator 2" : "Mock · Euro Truck Simulator 2";
    public string ModeMockRace => IsTurkish ? "Mock · Assetto Corsa" : "Mock · Assetto Corsa";
    public string ForegroundGuardLabel => IsTurkish ? "Yalnızca oyun odaklandığında tuş gönder" : "Only inject keys when sim is focused";
    /// <summary>
    /// The port numbers here are display text only; nothing in this class opens a listener.
    /// </summary>
    public string UdpListenersLabel => IsTurkish ? "Forza (5300), F1 (20777) & My Summer Car (44444) UDP dinle" : "Listen for Forza (5300), F1 (20777) & My Summer Car (44444) UDP";

    // Quick Connect & QR
    public string PairingTitle => IsTurkish ? "HIZLI TELEFON BAĞLANTISI" : "QUICK PHONE CONNECTION";
    public string QuickConnectHint => IsTurkish ? "Telefonda DalraVia uygulamasını açın — bu PC otomatik bulunur. Bulunmazsa bu QR kodu okutun." : "Open DalraVia on your phone — this PC appears automatically. Or scan this QR code.";
    public string AdvancedNetworkBtn => IsTurkish ? "GELİŞMİŞ AĞ ARAÇLARI" : "ADVANCED NETWORK TOOLS";
    public string EndpointLabel => IsTurkish ? "AKTİF AĞ ARAYÜZÜ" : "ACTIVE NETWORK INTERFACE";
    
    public string CopyLinkBtn => IsTurkish ? "BAĞLANTIYI KOPYALA" : "COPY PAIRING URL";
    public string CopiedLabel => IsTurkish ? "KOPYALANDI" : "COPIED";
    public string AdbReverseBtn => IsTurkish ? "ADB REVERSE" : "ADB REVERSE";
    public string FirewallBtn => IsTurkish ? "GÜVENLİK DUVARI İZNİ" : "ALLOW FIREWALL";
    public string FixMetricBtn => IsTurkish ? "USB METRİK DÜZELT" : "FIX USB METRIC";

    public string BluetoothLabel => IsTurkish ? "BLUETOOTH RFCOMM (30 HZ)" : "BLUETOOTH RFCOMM (30 HZ)";

    // Trusted Devices
    public string ConnectedDevicesTitle => IsTurkish ? "BAĞLI CİHAZLAR" : "CONNECTED DEVICES";
    public string NoDevicesText => IsTurkish ? "Bağlı Android cihazı yok. QR kodu tarayın veya otomatik keşfi bekleyin." : "No Android devices connected. Scan QR code or wait for LAN discovery.";

    // ETS2 Plugin
    public string SteamPluginsTitle => IsTurkish ? "ETS2 / ATS STEAM EKLENTİ DURUMU" : "ETS2 / ATS STEAM PLUGIN STATUS";
    public string InstallLocalDllBtn => IsTurkish ? "YEREL DLL'DEN KUR..." : "INSTALL FROM LOCAL DLL...";
    public string OpenPluginsFolderBtn => IsTurkish ? "KLASÖRÜ AÇ" : "OPEN PLUGINS FOLDER";
    public string InstallDllBtn => IsTurkish ? "DLL KUR" : "INSTALL DLL";
    public string RescanBtn => IsTurkish ? "YENİDEN TARA" : "RESCAN";
    public string MitScsSdkNotice => IsTurkish ? "MIT lisanslı SCS Telemetri SDK (Local\\SCSTelemetry) kullanır · Sıfır GPL kodu." : "MIT-licensed SCS Telemetry SDK (Local\\SCSTelemetry) · Zero GPL code.";

    // Bottom Utilities
    public string CheckUpdatesBtn => IsTurkish ? "GÜNCELLEME DENETLE" : "CHECK UPDATES";
    public string MinimizeTrayBtn => IsTurkish ? "TEPSİYE KÜÇÜLT" : "HIDE TO TRAY";
    public string QuitBtn => IsTurkish ? "ÇIKIŞ" : "QUIT";

    /// <summary>
    /// Speed and RPM units are fixed strings and stay the same in both languages.
    /// </summary>
    public string SpeedUnit => "KM/H";
    public string GearLabel => IsTurkish ? "VİTES" : "GEAR";
    public string RpmLabel => "RPM";

    /// <summary>
    /// Turkish casing maps i differently: under tr-TR "i" becomes "İ" while the invariant culture
    /// yields "I", so input is uppercased by the rules of the selected language.
    /// </summary>
    public string FormatUppercase(string input) => input.ToUpper(IsTurkish ? System.Globalization.CultureInfo.GetCultureInfo("tr-TR") : System.Globalization.CultureInfo.InvariantCulture);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed;
    /// CurrentLanguage passes an empty string instead.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Handlers run synchronously on the thread that set CurrentLanguage, before the setter
        // returns.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
