// Stand-in for the VISA library's visa32 class, not the vendor's code: it finds, opens and
// describes the resources listed in the simulated PXI system (SimulatedPxiSystem.cs).
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class visa32
{
    public const short VI_INTF_USB = 7;
    public const int VI_ATTR_MODEL_NAME = unchecked((int)0xBFFF0077);
    public const int VI_ATTR_MANF_ID = 0x3FFF00D9;
    public const int VI_ATTR_MODEL_CODE = 0x3FFF00DF;
    public const int VI_ATTR_SLOT = 0x3FFF00E8;
    public const int VI_ATTR_PXI_CHASSIS = 0x3FFF0206;

    private const int VI_SUCCESS = 0;
    private const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
    private const int VI_ERROR_INV_RSRC_NAME = unchecked((int)0xBFFF0012);
    private const int VI_ERROR_NSUP_ATTR = unchecked((int)0xBFFF001D);

    // The resource field that each attribute reads.
    private static readonly Dictionary<int, int> mAttributeFields = new Dictionary<int, int>()
    {
        { VI_ATTR_MODEL_NAME, 1 }, { VI_ATTR_MANF_ID, 2 }, { VI_ATTR_MODEL_CODE, 3 }, { VI_ATTR_SLOT, 4 }, { VI_ATTR_PXI_CHASSIS, 5 }
    };
    private static readonly Dictionary<string, short> mInterfaceTypes = new Dictionary<string, short>()
    {
        { "GPIB", 1 }, { "ASRL", 4 }, { "PXI", 5 }, { "TCPIP", 6 }, { "USB", VI_INTF_USB }
    };

    // Open sessions with the resource each one is on ("" for a resource manager), and the
    // matches that each find list still has to give.
    private static readonly Dictionary<int, string> mSessions = new Dictionary<int, string>();
    private static readonly Dictionary<int, Queue<string>> mFindLists = new Dictionary<int, Queue<string>>();
    private static int mLastHandle = 0;

    public static int viOpenDefaultRM(out int sesn)
    {
        sesn = ++mLastHandle;
        mSessions[sesn] = "";
        return VI_SUCCESS;
    }

    /// <summary>
    /// The expression matches whole names, case-insensitively: "?" is any one character and "*"
    /// repeats the one before it.
    /// </summary>
    public static int viFindRsrc(int sesn, string expr, out int findList, out int retCount, StringBuilder desc)
    {
        Regex pattern = new Regex("^" + Regex.Escape(expr).Replace(@"\?", ".").Replace(@"\*", "*") + "$", RegexOptions.IgnoreCase);
        Queue<string> matches = new Queue<string>(SimulatedPxiSystem.Resources().Select(fields => fields[0]).Where(name => pattern.IsMatch(name)));
        findList = 0;
        retCount = matches.Count;
        if (matches.Count == 0)
        {
            return SimulatedPxiSystem.VI_ERROR_RSRC_NFOUND;
        }
        desc.Append(matches.Dequeue());
        findList = ++mLastHandle;
        mFindLists[findList] = matches;
        return VI_SUCCESS;
    }

    public static int viFindNext(int findList, StringBuilder desc)
    {
        Queue<string> matches;
        if (!mFindLists.TryGetValue(findList, out matches) || matches.Count == 0)
        {
            return SimulatedPxiSystem.VI_ERROR_RSRC_NFOUND;
        }
        desc.Append(matches.Dequeue());
        return VI_SUCCESS;
    }

    public static int viOpen(int sesn, string rsrcName, int accessMode, int openTimeout, out int vi)
    {
        vi = 0;
        if (SimulatedPxiSystem.Resource(rsrcName) == null)
        {
            return SimulatedPxiSystem.VI_ERROR_RSRC_NFOUND;
        }
        vi = ++mLastHandle;
        mSessions[vi] = rsrcName;
        return VI_SUCCESS;
    }

    public static int viClose(int vi)
    {
        return mSessions.Remove(vi) | mFindLists.Remove(vi) ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
    }

    /// <summary>
    /// The interface type comes from the name's prefix and the interface number from the digits
    /// after it, e.g. "PXI0::18::INSTR" gives 5 and 0.
    /// </summary>
    public static int viParseRsrc(int sesn, string rsrcName, ref short intfType, ref short intfNum)
    {
        Match match = Regex.Match(rsrcName, @"^([A-Z]+)(\d*)::", RegexOptions.IgnoreCase);
        short type;
        // A name that doesn't parse leaves the caller's values as they were.
        if (!match.Success || !mInterfaceTypes.TryGetValue(match.Groups[1].Value.ToUpperInvariant(), out type))
        {
            return VI_ERROR_INV_RSRC_NAME;
        }
        intfType = type;
        intfNum = match.Groups[2].Value.Length > 0 ? short.Parse(match.Groups[2].Value) : (short)0;
        return VI_SUCCESS;
    }

    /// <summary>
    /// As viParseRsrc, with the resource class, the full name and the alias of a listed resource.
    /// </summary>
    public static int viParseRsrcEx(int sesn, string rsrcName, ref short intfType, ref short intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists)
    {
        int status = viParseRsrc(sesn, rsrcName, ref intfType, ref intfNum);
        if (status == VI_SUCCESS)
        {
            string[] fields = SimulatedPxiSystem.Resource(rsrcName);
            rsrcClass.Append(rsrcName.Substring(rsrcName.LastIndexOf("::") + 2));
            expandedUnaliasedName.Append(rsrcName);
            aliasIfExists.Append(fields == null ? "" : fields[6]);
        }
        return status;
    }

    public static int viGetAttribute(int vi, int attrName, StringBuilder attrValue)
    {
        string value;
        int status = GetAttribute(vi, attrName, out value);
        attrValue.Append(value);
        return status;
    }

    /// <summary>
    /// The manufacturer id and model code, given in hexadecimal in the file.
    /// </summary>
    public static int viGetAttribute(int vi, int attrName, out int attrValue)
    {
        string value;
        int status = GetAttribute(vi, attrName, out value);
        attrValue = status == VI_SUCCESS ? System.Convert.ToInt32(value, 16) : 0;
        return status;
    }

    /// <summary>
    /// The slot and chassis numbers.
    /// </summary>
    public static int viGetAttribute(int vi, int attrName, out short attrValue)
    {
        string value;
        int status = GetAttribute(vi, attrName, out value);
        attrValue = status == VI_SUCCESS ? short.Parse(value) : (short)0;
        return status;
    }

    private static int GetAttribute(int vi, int attrName, out string value)
    {
        value = null;
        string name;
        int field;
        string[] fields = mSessions.TryGetValue(vi, out name) ? SimulatedPxiSystem.Resource(name) : null;
        if (fields == null)
        {
            return VI_ERROR_INV_OBJECT;
        }
        if (!mAttributeFields.TryGetValue(attrName, out field))
        {
            return VI_ERROR_NSUP_ATTR;
        }
        value = fields[field];
        return VI_SUCCESS;
    }
}
