/*
 * Result of a process action: the descriptor, an error code and its text.
 */
namespace Agent.Models;

public class StartProcessResult
{
    public ProcessDescriptor ProcessDescriptor { get; set; }
    public StartProcessError Error { get; set; }
    public string ErrorText { get; set; }
}
