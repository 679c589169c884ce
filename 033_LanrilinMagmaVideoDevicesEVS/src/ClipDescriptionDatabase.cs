/*
 * Keeps an in-memory map from clip ID to name and copies every change into an XML file. The file's
 * EVSClipDB root holds one EVSClip element per clip, with LSMID, Name and Update attributes. The
 * constructor loads the file once, and Set, Remove and the indexer setter change the map and then
 * rewrite the file through Execute, all under one lock. IDs are held in relative form in memory,
 * turned into absolute form on write and back into relative form on read, using the association
 * map. When polling is enabled, a background task rereads the file every five seconds and copies
 * changed names into clips already held in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

using System.Threading;
using System.Xml.Serialization;

using System.Xml.XPath;
using System.IO;

using Lanrilin.Magma.Playout.Core.VideoDevices;

using System.Threading.Tasks;
using System.Xml.Linq;

namespace Lanrilin.Magma.VideoDevices.EVS
{
  public class ClipDescriptionDatabase
  {
    /// <summary>
    /// The round-trip "o" format means the Update text written by Execute parses back exactly with
    /// ParseExact in LoadList.
    /// </summary>
    private const string timeFormat = "o";

    /// <summary>
    /// Mutable record shared by the map and Execute; Update starts as the construction time in UTC
    /// and is overwritten from the file when one is loaded.
    /// </summary>
    class Clip
    {
      public string ID;
      public string Name;
      public DateTime Update;

      public Clip(string id, string name)
      {
        ID = id;
        Name = name;
        Update = DateTime.UtcNow;
      }
    }

    enum Command
    {
      Insert,
      Update,
      Delete
    }


    private string pathname;
    /// <summary>
    /// Keyed by relative ID; the constructor replaces it with the LoadList result, and after that
    /// it is changed only while holding locker.
    /// </summary>
    private Dictionary<string, Clip> list = new Dictionary<string, Clip>();
    /// <summary>
    /// Keys are relative EVS numbers and values are absolute ones; null turns off all ID
    /// translation in both directions.
    /// </summary>
    private Dictionary<string, string> evsAssociations;
    /// <summary>
    /// Guards both the map and the file; Monitor locks are reentrant, so Set can call Execute and
    /// RefreshThread can call LoadList while already holding it.
    /// </summary>
    private object locker = new object();
    /// <summary>
    /// The owner signals this to end RefreshThread; the refresh task is started only when it is
    /// non-null.
    /// </summary>
    private AutoResetEvent cancelEvent;

    public ClipDescriptionDatabase(string pathname, Dictionary<string, string> evsAssociations, int pollingTime, AutoResetEvent cancelEvent)
    {
      this.pathname = pathname;
      this.evsAssociations = evsAssociations;

      this.cancelEvent = cancelEvent;

      // inizializza la lista dal file
      list = LoadList();

      // avvia il task dell'aggiornamento della lista se richiesto
      if (pollingTime > 0 && cancelEvent != null)
      {
        // Any positive pollingTime only switches the refresh on, because the interval is fixed
        // inside RefreshThread; LongRunning asks the scheduler for a dedicated thread for this
        // endless loop.
        Task.Factory.StartNew(() => { RefreshThread(); }, TaskCreationOptions.LongRunning);
      }
    }

    /// <summary>
    /// An existing Clip object is changed in place, so later Gets see the new name at once; Execute
    /// then replaces its XML element, which moves it to the end of the file.
    /// </summary>
    public void Set(string id, string name)
    {
      lock (locker)
      {
        Clip clip;

        // aggiorna l'elemento in memoria e sul database
        if (list.ContainsKey(id))
        {
          clip = list[id];
          clip.Name = name;
          clip.Update = DateTime.UtcNow;
          Execute(Command.Update, clip);
        }

        // inserisce l'elemento in memoria e sul database
        else
        {
          clip = new Clip(id, name);
          list[id] = clip;
          Execute(Command.Insert, clip);
        }
      }
    }

    /// <summary>
    /// Returns an empty string for an unknown ID, so callers cannot tell a missing clip from one
    /// whose name is empty.
    /// </summary>
    public string Get(string id)
    {
      string name = "";
      lock (locker)
      {
        Clip clip;

        // recupera il nome dalla lista
        if (list.TryGetValue(id, out clip))
        {
          name = clip.Name;
        }
      }
      return name;
    }

    /// <summary>
    /// Unknown IDs are ignored and the file is left untouched.
    /// </summary>
    public void Remove(string id)
    {
      lock (locker)
      {
        if (list.ContainsKey(id))
        {
          Clip clip = list[id];

          // rimuove l'elemento dalla lista
          list.Remove(id);

          // rimuove l'elemento dal database
          Execute(Command.Delete, clip);
        }
      }
    }

    // proprietà
    public string this[string id]
    {
      get { return Get(id); }
      set { Set(id, value); }
    }


    /// <summary>
    /// Builds a new dictionary instead of filling the field, so RefreshThread can compare the file
    /// with the current map. A missing or empty file gives an empty map, and a read or parse
    /// failure is retried by Retry and then dropped.
    /// </summary>
    private Dictionary<string, Clip> LoadList()
    {
      // carica la lista
      Dictionary<string, Clip> list = new Dictionary<string, Clip>();
      if (File.Exists(pathname))
      {
        lock (locker)
        {
          Retry(false, () =>
          {
            using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
              using (StreamReader sr = new StreamReader(fs))
              {
                string s = sr.ReadToEnd();
                if (!string.IsNullOrEmpty(s))
                {
                  XDocument doc = XDocument.Parse(s);
                  foreach (var c in doc.Element("EVSClipDB").Elements("EVSClip"))
                  {
                    // The stored LSMID is absolute and is mapped back to the relative key; a
                    // duplicate relative ID makes Add throw, which Retry counts as a failed
                    // attempt.
                    string id = GetRelativeID(c.Attribute("LSMID").Value);
                    string name = c.Attribute("Name").Value;
                    Clip clip = new Clip(id, name);
                    XAttribute attribute = c.Attribute("Update");
                    if (attribute != null)
                    {
                      // Elements without an Update attribute keep the load time set by the Clip
                      // constructor.
                      clip.Update = DateTime.ParseExact(attribute.Value, timeFormat, System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
                    }
                    list.Add(id, clip);
                  }
                }
              }
            }
          });
        }
      }
      return list;
    }

    /// <summary>
    /// Rewrites the whole file for a single change: it removes the element whose LSMID equals the
    /// clip's absolute ID, then appends a fresh element for Insert or Update. FileShare.None blocks
    /// other opens while the rewrite happens, and a locked file counts as a failure that Retry
    /// retries.
    /// </summary>
    private void Execute(Command command, Clip clip)
    {
      lock (locker)
      {
        Retry(false, () =>
        {
          // aggiorna il database su file
          using (FileStream fs = new FileStream(pathname, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
          {
            XDocument doc = null;
            XElement db = null;
            using (StreamReader sr = new StreamReader(fs))
            {
              string xml = sr.ReadToEnd();
              if (string.IsNullOrEmpty(xml))
              {
                // An empty or newly created file starts a new EVSClipDB document.
                db = new XElement("EVSClipDB");
                doc = new XDocument(db);
              }
              else
              {
                doc = XDocument.Parse(xml);
                db = doc.Root;
              }

              // ottiene l'id del clip; se utilizzato con un EVS secondario, sostituire la parte finale con l'id assoluto
              string newClipID = GetAbsoluteID(clip.ID);

              // cancella l'elemento dal database
              XElement evsClip = null;
              // Only the first match is removed; the search uses the absolute ID because that is
              // the form the file stores.
              foreach (XElement xClip in db.Elements("EVSClip"))
              {
                if (xClip.Attribute("LSMID").Value == newClipID)
                {
                  evsClip = xClip;
                  break;
                }
              }
              if (evsClip != null)
              {
                evsClip.Remove();
              }

              // inserisce l'elemento nel database
              if (command == Command.Insert || command == Command.Update)
              {
                evsClip = new XElement("EVSClip",
                  new XAttribute("LSMID", newClipID),
                  new XAttribute("Name", clip.Name),
                  new XAttribute("Update", clip.Update.ToString(timeFormat, System.Globalization.CultureInfo.InvariantCulture)));
                db.Add(evsClip);
              }

              // aggiorna il file
              fs.Seek(0, SeekOrigin.Begin);
              // Truncating after seeking to the start ensures a shorter document leaves no old
              // bytes behind.
              fs.SetLength(0);
              using (StreamWriter sw = new StreamWriter(fs))
              {
                xml = doc.ToString();
                sw.Write(xml);
                sw.Flush();
              }
            }
          }
        });
      }
    }

    // ritorna l'id relativo di un evs secondario; se non trova una mappa ritorna l'id passato
    private string GetRelativeID(string absoluteID)
    {
      // Example: with associations {"1": "5"}, "123A/5" becomes "123A/1". IDs with no '/' or whose
      // second part is not an association value pass through unchanged, and any segments after a
      // second '/' are dropped. When several keys share a value, the first in enumeration order
      // wins.
      string relativeID = absoluteID;

      if (evsAssociations != null)
      {
        var splitted = absoluteID.Split('/');
        if (splitted.Length > 1)
        {
          string evsAbsoluteNumber = splitted[1];
          if (evsAssociations.ContainsValue(evsAbsoluteNumber))
          {
            var v = evsAssociations.First(x => x.Value == evsAbsoluteNumber);
            var evsRelativeNumber = v.Key;
            relativeID = $"{splitted[0]}/{evsRelativeNumber}";
          }
        }
      }

      return relativeID;
    }

    // ritorna l'id assoluto da un id relativo; se l'id è assoluto o se non trova una mappa ritorna l'id stesso
    private string GetAbsoluteID(string relativeID)
    {
      // Reverse of GetRelativeID: with {"1": "5"}, "123A/1" becomes "123A/5".
      string newClipID = relativeID;
      if (evsAssociations != null)
      {
        var splitted = relativeID.Split('/');
        if (splitted.Length > 1)
        {
          string relativeEvsNumber = splitted[1];
          if (evsAssociations.ContainsKey(relativeEvsNumber))
          {
            string absoluteEvsNumber = evsAssociations[relativeEvsNumber];
            newClipID = $"{splitted[0]}/{absoluteEvsNumber}";
          }
        }
      }

      return newClipID;
    }

    /// <summary>
    /// Reads the whole file with shared read access and returns it as one string.
    /// </summary>
    private string ReadFile(string pathname)
    {
      string s = "";
      using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        using (StreamReader sr = new StreamReader(fs))
        {
          s = sr.ReadToEnd();
        }
      }
      return s;
    }

    /// <summary>
    /// Wraps action in a Func returning 0 so that it can reuse the generic loop, with 10 attempts
    /// and 100 ms waits.
    /// </summary>
    private void Retry(bool throwException, Action action, int p_nAttempt = 10, int p_nSleepTimeMS = 100)
    {
      Retry(throwException, () => { action.Invoke(); return 0; }, 10, 100);
    }

    /// <summary>
    /// Runs func until it returns, sleeping wait milliseconds between tries; with the defaults that
    /// means at most 10 calls and 900 ms of sleep. After the last failure, the exception is
    /// rethrown if throwException is true; otherwise it is dropped and default(T) is returned.
    /// </summary>
    private T Retry<T>(bool throwException, Func<T> func, int attempt = 10, int wait = 100)
    {
      T ret = default(T);

      if (attempt < 1)
      {
        attempt = 1;
      }

      int attempts = 0;
      while (true)
      {
        attempts++;
        try
        {
          // invoca al funzione
          ret = func.Invoke();
          break; // success!
        }
        catch (Exception)
        {
          if (attempts < attempt)
          {
            Thread.Sleep(wait);
          }
          else
          {
            if (throwException)
            {
              throw;
            }
            break;
          }
        }
      }
      return ret;
    }

    // task di aggiornamento cache
    private void RefreshThread()
    {
      // Waits five seconds between passes and exits once cancelEvent is signalled. Only the names
      // of IDs already in memory are refreshed: IDs new to the file are not added, IDs missing
      // from it are not removed, and Update times are left alone.
      while (!cancelEvent.WaitOne(5000))
      {

        lock (locker)
        {
          // ricarica il database e aggiorna la lista
          Dictionary<string, Clip> fromdatabase = LoadList();
          foreach (KeyValuePair<string, Clip> entry in fromdatabase)
          {
            Clip clipdatabase = entry.Value;

            // se l'indice è presente in lista, effettua il controllo se è stato modificato il nome
            if (list.ContainsKey(clipdatabase.ID))
            {
              Clip clip = list[entry.Key];
              if (clipdatabase.Name != clip.Name)
              {
                clip.Name = clipdatabase.Name;
              }
            }
          }
        }
      }
    }

  }
}
