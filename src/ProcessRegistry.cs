using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Models;

namespace Agent.Modules;

/// <summary>
/// The descriptors of started processes, keyed by GUID.
/// </summary>
public class ProcessRegistry
{
    public Dictionary<Guid, ProcessDescriptor> Processes { get; } = new Dictionary<Guid, ProcessDescriptor>();

    public void Add(ProcessDescriptor pd) => Processes[pd.GUID] = pd;

    public void Remove(ProcessDescriptor pd) => Processes.Remove(pd.GUID);

    /// <summary>
    /// Throws KeyNotFoundException where no descriptor has this GUID.
    /// </summary>
    public void Update(ProcessDescriptor pd)
    {
        if (!Processes.ContainsKey(pd.GUID))
            throw new KeyNotFoundException($"No process with GUID {pd.GUID}");
        Processes[pd.GUID] = pd;
    }

    /// <summary>
    /// Throws InvalidOperationException where no descriptor has this name.
    /// </summary>
    public ProcessDescriptor ByName(string name) => Processes.Values.First(pd => pd.Name == name);
}
