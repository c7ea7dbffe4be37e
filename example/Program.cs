// Imports the sample device, Zephyr Breeze 300, into a fresh database and uses it as the
// product's screens do: look-ups with translations, a prescription screen, a presentation
// rule fired by a change, and serial number checks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DataContainers.Prescription;
using Encore.DI;
using Microsoft.Data.Sqlite;

class Program
{
    const string Device = "ZB300";

    static void Main()
    {
        // Removing the database file means the first connection finds no file and builds a new
        // database from Encore.sql, so every run starts from the same freshly seeded state.
        File.Delete(new SqliteConnectionStringBuilder(DIContext.ConnectionString).DataSource);
        // The UI culture set here is later passed to GetTranslations, so device, circuit type and
        // mode names print from the French translations.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");

        using (StreamReader deviceFile = new StreamReader(new MemoryStream(BuildDeviceFile())))
        {
            new DeviceDefinitionImporter("example", 1).ImportDevice(deviceFile);
        }
        Console.WriteLine("Imported {0} ({1})", Device, DeviceDefinitionUtilities.GetDeviceCategory(Device));

        Dictionary<string, string> translations = DeviceDefinitionUtilities.GetTranslations(Thread.CurrentThread.CurrentUICulture);
        // An id with no translation in the current culture prints as itself, so a missing entry
        // shows the raw id instead of failing.
        Func<string, string> translate = id => translations.TryGetValue(id, out string text) ? text : id;
        Console.WriteLine("Device name in {0}: {1}", Thread.CurrentThread.CurrentUICulture.Name, translate(Device));
        foreach (string circuitType in DeviceDefinitionUtilities.GetCircuitTypes(Device))
        {
            Console.WriteLine("Circuit type {0} ({1})", circuitType, translate(circuitType));
            foreach (string mode in DeviceDefinitionUtilities.GetUnitModes(Device, circuitType))
            {
                Console.WriteLine("  mode {0} ({1})", mode, translate(mode));
            }
        }

        Console.WriteLine();
        Console.WriteLine("Prescription settings of Standard / CPAP / None:");
        DeviceUIPrescriptionDefinition definition = DeviceDefinitionUtilities.GetDeviceDefinition(typeof(DeviceDefinitionBO), Device, "Standard", "CPAP", "None");
        foreach (DeviceDisplaySettingGroup group in definition.DisplaySettingsGroups.Values)
        {
            Console.WriteLine("  [{0}]", group.Id);
            foreach (DeviceDisplaySetting setting in group.DisplaySettings)
            {
                // Which range text is used depends on the limits a setting has: an option list
                // comes first, then a numeric step, then a length limit. For example, Min 4, Max
                // 20 and Increment 0.5 give "4 to 20 by 0.5", and Max 30 with no Min or Increment
                // gives "0 to 30 characters".
                string range = setting.Values != null
                    ? "one of " + string.Join(", ", setting.Values.Select(option => option.Value))
                    : setting.Increment != null ? string.Format("{0} to {1} by {2}", setting.Min, setting.Max, setting.Increment)
                    : setting.Max != null ? string.Format("{0} to {1} characters", setting.Min ?? 0, setting.Max) : "";
                Console.WriteLine("    {0,-20} {1,-6} {2,-14} {3}", setting.Id, setting.Type, setting.CurrentValue, range);
            }
        }

        Console.WriteLine();
        DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", Device);
        // This snapshot is taken before the change, so the comparison below lists only the
        // settings whose value, enabled or visible state the change altered, including the one
        // that was set.
        Dictionary<string, string> before = Snapshot(prescription);
        Console.WriteLine("Setting RampStartPressure to 12, above the pressure of {0}:", prescription.GetDecimalValue("Pressure.CurrentValue"));
        prescription.SetDecimalValue("RampStartPressure.CurrentValue", 12);
        foreach (KeyValuePair<string, string> after in Snapshot(prescription).Where(state => before[state.Key] != state.Value))
        {
            Console.WriteLine("  {0}: {1} -> {2}", after.Key, before[after.Key], after.Value);
        }

        Console.WriteLine();
        foreach (string serialNumber in new[] { "ZB30012345", "XY-42" })
        {
            // Each serial number gets its own object, built from the same prescription definition
            // that was read above.
            bool valid = new DeviceDefinitionBO(definition, serialNumber, 0).GetIsSerialNumberValid();
            Console.WriteLine("Serial number {0} is {1}", serialNumber, valid ? "valid" : "not valid");
        }
    }

    /// <summary>
    /// Each setting's value, and whether it is enabled and visible.
    /// </summary>
    static Dictionary<string, string> Snapshot(DeviceDefinitionBO prescription)
    {
        // Setting ids become the keys, so two settings with the same id would make ToDictionary
        // throw.
        return prescription.DisplaySettings.ToDictionary(setting => setting.Id,
            setting => string.Format("{0} (enabled {1}, visible {2})", setting.CurrentValue, setting.Enabled, setting.Visible));
    }

    /// <summary>
    /// A version 1 device file: the version, a header of byte offsets, then the gzipped
    /// definition, serial number validation and translation.
    /// </summary>
    static byte[] BuildDeviceFile()
    {
        // The three blocks keep this order (definition, serial number validation, translation)
        // because the header offsets and the concatenation below both follow it.
        byte[][] blocks = new[] { "ZB300.xml", "ZBSerial.xml", "ZB300.Translation.xml" }
            .Select(name => Gzip(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name)))).ToArray();

        // The offsets count the header's own bytes, so it is laid out again until its length settles.
        string header = string.Empty;
        string previous;
        do
        {
            previous = header;
            // Offsets start after the version line, the header and its newline. For blocks of 100,
            // 50 and 30 bytes, a first pass with an empty header starts at 3 and writes
            // ZB300,3,103,103,153,153,183, which is 27 characters. The next pass therefore starts
            // at 30 and writes ZB300,30,130,130,180,180,210, also 27 characters, and a third pass
            // repeats it, which ends the loop.
            int offset = Encoding.ASCII.GetByteCount("1\n" + previous + "\n");
            List<int> offsets = new List<int>();
            foreach (byte[] block in blocks)
            {
                // Each block adds two offsets, one where it starts and one where it ends.
                offsets.Add(offset);
                offset += block.Length;
                offsets.Add(offset);
            }
            header = Device + "," + string.Join(",", offsets);
        }
        while (header != previous);

        return Encoding.ASCII.GetBytes("1\n" + header + "\n").Concat(blocks.SelectMany(block => block)).ToArray();
    }

    static byte[] Gzip(byte[] data)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            {
                // The gzip stream must be closed before ToArray because closing it writes the
                // final block; reading the buffer earlier would give incomplete data.
                gzip.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }
    }
}
