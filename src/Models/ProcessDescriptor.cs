/*
 * Describes a managed process: names, executable path, arguments, launch mode, OS id, running
 * flag, and the GUID that ProcessRegistry keys it by.
 */
using System;

namespace Agent.Models;

public class ProcessDescriptor
{
    public string Name { get; set; }
    public string AppName { get; set; }
    public string Path { get; set; }
    public string Args { get; set; }
    public bool UseShellExecute { get; set; }
    public int PID { get; set; }
    public bool IsRun { get; set; }
    public Guid GUID { get; set; }
}
