using System.IO;
using Newtonsoft.Json.Linq;

namespace HTTPProtocol.Models.Config;

/// <summary>
/// One value kept in a JSON file as the property named by key; the file is written again on every
/// Update.
/// </summary>
public class ConfigComponent<T>
{
    private readonly string _path;
    private readonly string _key;
    private T _item;

    public ConfigComponent(string folder, string fileName, string key)
    {
        _path = Path.Combine(folder, fileName);
        _key = key;
    }

    /// <summary>
    /// Reads the file, or writes the defaults to it where it is missing.
    /// </summary>
    public void Init(T defaults)
    {
        if (File.Exists(_path))
            _item = JObject.Parse(File.ReadAllText(_path))[_key].ToObject<T>();
        else
            Update(defaults);
    }

    public T Item() => _item;

    public void Update(T item)
    {
        _item = item;
        File.WriteAllText(_path, new JObject { [_key] = JToken.FromObject(item) }.ToString());
    }
}
