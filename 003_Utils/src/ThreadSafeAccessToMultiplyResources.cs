using System;
using System.Collections.Generic;

namespace Utils
{
  /// <summary>
  /// This class provides thread-safe basis for an access to any resources that have a unique key.
  /// For example, it can be a database storage or (as a special case) a filesystem.
  /// The main concern we're solving is to avoid of accessing them if they are already accessing.
  /// </summary>
  /// <typeparam name="TKey">Type of unique key</typeparam>
  public class ThreadSafeAccessToMultiplyResources<TKey>
  {
    /// <summary>
    /// Actions with the same key never overlap, while different keys run at once. Returns the
    /// result of someAction.
    /// </summary>
    public virtual RC Execute(TKey key, Func<RC> someAction)
    {
      object? otherThreadWorkingWithThatKeyLockObject = null;
      Data? myData = null;
      // My main concern at this point is to take a unique Data,
      // but in the case of other executing threads that have the same data,
      // I need to take that data as well.
      lock (lockDict)
      {
        if (dict.ContainsKey(key)) // Is other thread working with the same key?
        {
          otherThreadWorkingWithThatKeyLockObject = dict[key].lockObject;
        }
        else
        {
          dict[key] = new Data();
        }
        myData = dict[key];
        // counter counts threads holding or waiting for this entry. The entry stays in dict until
        // the last one leaves, so every waiter shares the same lockObject.
        myData.counter++;
      }

      // If there are another thread executing the same function,
      // we need to wait until it will finish its work
      if (otherThreadWorkingWithThatKeyLockObject != null)
      {
        // Blocks until the current holder releases the key.
        lock (otherThreadWorkingWithThatKeyLockObject)
        {
        }
      }

      var result = RC.UndefinedError;
      // Every thread with this key locks the same object, which keeps their actions serialized.
      lock (myData!.lockObject)
      {
        result = someAction();

        // The decrement and removal happen under lockDict, so no new thread can fetch the entry
        // between the check and the removal.
        lock (lockDict)
        {
          if (--myData.counter == 0)
          {
            dict.Remove(key);
          }
        }
      }

      return result;
    }
    
    private readonly object lockDict = new object();
    private Dictionary<TKey, Data> dict = new Dictionary<TKey, Data>();

    private class Data
    {
      internal int counter;
      internal object lockObject = new object();
    }
  }

  /// <summary>
  /// This class is a child of <see cref="ThreadSafeAccessToMultiplyResources{TKey}"/> that is adapted 
  /// specially for working with filesystems.
  /// I have to add it because in the case of filepath, total paths "c:\down.txt", "c:\DOWN.TXT" and "c:\tmp\..\down.TXT"
  /// points to the single file, but has 3 different representations - as common keys and as a thread locking triggers.
  /// This helper performs the normalization of a path to avooid this problem. 
  /// </summary>
  public class ThreadSafeAccessToMultiplyFiles : ThreadSafeAccessToMultiplyResources<string>
  {
    public override RC Execute(string filepath, Func<RC> fileAction)
    {
      // The key is normalized, so different spellings of one file path share a single lock.
      return base.Execute(filepath.NormalizePath_Upper(), fileAction);
    }
  }
}
