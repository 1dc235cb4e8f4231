/*
 * Exposes the shared ProcessRegistry's descriptors and its name lookup, which throws where no name
 * matches, and kills processes by their OS id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agent.Models;

namespace Agent.Modules;

public class ProcessesService
{
    private readonly ProcessRegistry _registry;

    public ProcessesService(ProcessRegistry registry)
    {
        _registry = registry;
    }

    public Dictionary<Guid, ProcessDescriptor> Processes => _registry.Processes;

    public ProcessDescriptor ByName(string name) => _registry.ByName(name);

    /// <summary>
    /// Throws ArgumentException where no process has this id.
    /// </summary>
    public void KillProcessById(int id) => Process.GetProcessById(id).Kill();
}
