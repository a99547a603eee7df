using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.MiviTor
{
  public interface IStorageItem
  {
    Guid orderId { get; }
  }

  /// <summary>
  /// Keeps one object as JSON in a file beside the plug-in's assembly. A missing file gives a new object.
  /// </summary>
  public class Storage<T> where T : new()
  {
    readonly string path;
    T data;

    public Storage(string fileName)
    {
      path = Path.Combine(Path.GetDirectoryName(typeof(Storage<T>).Assembly.Location), fileName);
    }

    public T GetData()
    {
      if (data == null)
      {
        data = File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : new T();
      }

      return data;
    }

    public void Save()
    {
      File.WriteAllText(path, JsonConvert.SerializeObject(GetData(), Formatting.Indented));
    }
  }

  public class ListStorage<T> : Storage<List<T>> where T : IStorageItem
  {
    public ListStorage(string fileName) : base(fileName)
    {
    }

    /// <summary>
    /// The item of the order, or null when there is none.
    /// </summary>
    public T GetData(Guid orderId)
    {
      return GetData().FirstOrDefault(a => a.orderId == orderId);
    }
  }
}
