/*
 * Wraps a result with a success flag and a message.
 */
namespace HTTPProtocol.Helpers;

public class TResult<T>
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public T Result { get; set; }
}
