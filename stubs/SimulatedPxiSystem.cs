// Stand-in support, not the vendors' code: the simulated PXI system that the stand-ins for the VISA
// library and the chassis drivers read. It lives in the text file named by the environment
// variable PXI_SIMULATION and is read afresh on every call; with no file the bus is empty.
// Format (see pxi-system.txt): "key=value" lines, "#" starts a comment, and
// resource=name;model name;manufacturer id (hex);model code (hex);slot;chassis;alias
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

internal static class SimulatedPxiSystem
{
    /// <summary>
    /// VISA's status for a resource that is not present.
    /// </summary>
    public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);

    /// <summary>
    /// The values of every line with this key, in file order.
    /// </summary>
    public static List<string> Values(string key)
    {
        List<string> values = new List<string>();
        string path = Environment.GetEnvironmentVariable("PXI_SIMULATION");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return values;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            int equals = line.IndexOf('=');
            if (!line.TrimStart().StartsWith("#") && equals > 0 && line.Substring(0, equals).Trim() == key)
            {
                values.Add(line.Substring(equals + 1).Trim());
            }
        }
        return values;
    }

    /// <summary>
    /// The first value of this key, or null when the file has none.
    /// </summary>
    public static string Value(string key)
    {
        List<string> values = Values(key);
        return values.Count > 0 ? values[0] : null;
    }

    /// <summary>
    /// A comma separated list of readings, e.g. "31,33,35".
    /// </summary>
    public static double[] Readings(string key)
    {
        string value = Value(key);
        if (string.IsNullOrEmpty(value))
        {
            return new double[0];
        }
        return Array.ConvertAll(value.Split(','), reading => double.Parse(reading, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The fields of the listed resource of that name (case-insensitive), or null.
    /// </summary>
    public static string[] Resource(string name)
    {
        return Resources().Find(fields => string.Equals(fields[0], name, StringComparison.OrdinalIgnoreCase));
    }

    public static List<string[]> Resources()
    {
        return Values("resource").ConvertAll(line => line.Split(';'));
    }
}
