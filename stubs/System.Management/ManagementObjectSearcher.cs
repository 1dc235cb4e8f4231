// Stand-in for Windows Management Instrumentation, which this OS lacks. It answers only the query
// the agent sends, "Select * From Win32_Process Where ParentProcessID=N", from /proc.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher
{
    private readonly int _parentId;

    public ManagementObjectSearcher(string query)
    {
        _parentId = int.Parse(Regex.Match(query, @"Win32_Process Where ParentProcessID=(\d+)$").Groups[1].Value);
    }

    public List<ManagementObject> Get()
    {
        var children = new List<ManagementObject>();
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int id))
                continue;
            string stat;
            try
            {
                stat = File.ReadAllText(Path.Combine(dir, "stat"));
            }
            catch (IOException)
            {
                continue; // the process ended while the list was read
            }
            // "pid (comm) state ppid ...": comm may hold spaces and brackets, so fields are
            // counted from the last ')'.
            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            if (int.Parse(fields[1]) == _parentId)
                children.Add(new ManagementObject(id));
        }
        return children;
    }
}

public class ManagementObject
{
    private readonly Dictionary<string, object> _properties;

    public ManagementObject(int processId)
    {
        _properties = new Dictionary<string, object> { ["ProcessID"] = (uint)processId };
    }

    public object this[string propertyName] => _properties[propertyName];
}
