/*
 * Loads the built-in antenna projects and a precomputed wave-field result from resources embedded
 * in the assembly, named "Templates." followed by the file name. Project templates are JSON text
 * that FromFile reads in full and parses through AntennaProject.FromJson, so every call builds a
 * new project from the resource. All pairs a display name and a file stem with a builder for each
 * listed template, and a missing resource throws FileNotFoundException instead of returning null.
 */
using System.Reflection;

namespace AntennaCore.Model;

/// <summary>Built-in starting antennas, loaded from embedded JSON resources.</summary>
public static class Templates
{
    /// <summary>
    /// The tour project loads from its own resource and does not appear in All.
    /// </summary>
    public static AntennaProject TourProject() => FromFile("tour_printed_ifa.json");
    /// <summary>The precomputed wave-field result of the bundled tour project,
    /// loaded from an embedded resource.</summary>
    public static OpenEms.WaveFieldResult TourWave()
    {
        // The stream is disposed when this method returns, so WaveField.Load has to finish reading
        // before it returns its result.
        using var stream = typeof(Templates).Assembly.GetManifestResourceStream("Templates.tour_wave.bin")
            ?? throw new FileNotFoundException("tour_wave.bin is missing from the program");
        return OpenEms.WaveField.Load(stream);
    }

    private static AntennaProject FromFile(string file)
    {
        using Stream stream = typeof(Templates).Assembly.GetManifestResourceStream("Templates." + file)
            ?? throw new FileNotFoundException("template file " + file + " is missing from the program");
        // The whole resource is read into one string, because FromJson parses from text rather
        // than from a stream.
        using var reader = new StreamReader(stream);
        return AntennaProject.FromJson(reader.ReadToEnd());
    }
    /// <summary>
    /// These named builders load the same files as their entries in All, and give direct access to
    /// a few templates by method.
    /// </summary>
    public static AntennaProject TiDn007Ifa() => FromFile("ti_dn007_ifa.json");
    public static AntennaProject TiAn043Mifa() => FromFile("ti_an043_mifa.json");
    public static AntennaProject ReferenceMifa() => FromFile("reference_mifa.json");
    public static AntennaProject PrintedIfa() => FromFile("printed_ifa.json");

    /// <summary>
    /// Each Stem equals its resource file name without ".json"; a builder runs only when called, so
    /// reading the list opens no resource and a missing file shows up only when that entry is
    /// built.
    /// </summary>
    public static IReadOnlyList<(string Name, string Stem, Func<AntennaProject> Build)> All { get; } =
    [
        ("Printed IFA (2.4 GHz)", "printed_ifa", PrintedIfa),
        ("Printed monopole (2.4 GHz)", "monopole_2450", () => FromFile("monopole_2450.json")),
        ("IFA with 5 GHz branch (2.4 GHz tuned)", "dualband_ifa_wifi", () => FromFile("dualband_ifa_wifi.json")),
        ("Stacked double-T monopole (Wi-Fi 2.4 / 5.2 GHz)", "double_t_wifi", () => FromFile("double_t_wifi.json")),
        ("Meandered IFA (868 MHz)", "meander_monopole_868", () => FromFile("meander_monopole_868.json")),
        ("Bow-tie (UWB 3-10 GHz)", "bowtie_uwb", () => FromFile("bowtie_uwb.json")),
        ("Vivaldi (microstrip-fed, 2-11 GHz)", "vivaldi_2_11", () => FromFile("vivaldi_2_11.json")),
        ("Bow-tie (2.4 GHz)", "bowtie_2400", () => FromFile("bowtie_2400.json")),
        ("UWB disc monopole (3.1-10.6 GHz)", "disc_monopole_uwb", () => FromFile("disc_monopole_uwb.json")),
        ("Rectangular patch (2.45 GHz, probe-fed)", "patch_2450", () => FromFile("patch_2450.json")),
        ("PIFA (2.4 GHz)", "pifa_2450", () => FromFile("pifa_2450.json")),
        ("Abracon PRO-OB-440 SMD PIFA (2.4 GHz, STL body)", "abracon_pro_ob_440", () => FromFile("abracon_pro_ob_440.json")),
        ("Abracon PRO-OB-471 SMD PIFA (868 MHz, STL body)", "abracon_pro_ob_471", () => FromFile("abracon_pro_ob_471.json")),
        ("Linx ANT-868-HETH helical (868 MHz, STL body)", "linx_ant_868_hesm", () => FromFile("linx_ant_868_hesm.json")),
        ("Meandered IFA (2.4 GHz)", "reference_mifa", ReferenceMifa),
        ("TI AN043 MIFA, CC2511 dongle (2.4 GHz)", "ti_an043_mifa", TiAn043Mifa),
        ("TI DN007 IFA, CC2430DB (2.4 GHz)", "ti_dn007_ifa", TiDn007Ifa),
        ("TI DN023 IFA (868 / 915 MHz)", "ti_dn023_ifa_868", () => FromFile("ti_dn023_ifa_868.json")),
        ("TI DN034 Yagi (2.4 GHz, directional)", "ti_dn034_yagi", () => FromFile("ti_dn034_yagi.json")),
        ("Log-periodic PCB antenna (1-5 GHz, directional)", "log_periodic_pcb", () => FromFile("log_periodic_pcb.json")),
        ("TI DN038 helical antenna (868 / 915 MHz)", "ti_dn038_helical_868", () => FromFile("ti_dn038_helical_868.json")),
        ("Silicon Labs AN1088 IFA (2.4 GHz, 0.8 mm board)", "silabs_an1088_ifa_08mm", () => FromFile("silabs_an1088_ifa_08mm.json")),
        ("Silicon Labs AN1088 IFA (2.4 GHz, 1.6 mm board)", "silabs_an1088_ifa_62mil", () => FromFile("silabs_an1088_ifa_62mil.json")),
        ("CC-Antenna-DK #5, L-shaped monopole (868 MHz)", "dk_5_l_monopole_868", () => FromFile("dk_5_l_monopole_868.json")),
        ("CC-Antenna-DK #6, meander monopole (868 / 2440 MHz)", "dk_6_meander_868_2440", () => FromFile("dk_6_meander_868_2440.json")),
        ("CC-Antenna-DK #10, small L-shaped monopole (868 MHz)", "dk_10_small_l_monopole_868", () => FromFile("dk_10_small_l_monopole_868.json")),
    ];
}
