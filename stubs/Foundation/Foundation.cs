// Stand-in for Foundation of .NET for macOS (not served here): file URLs (NSUrl) and file
// presenters. NSFileCoordinator tells each registered presenter when its file is created or
// written, through one FileSystemWatcher per folder, one change at a time in the order seen.
using System.Collections.Generic;
using System.IO;

namespace Foundation
{
  public class NSUrl
  {
    public string Path { get; }

    NSUrl(string path)
    {
      this.Path = path;
    }

    public static NSUrl FromFilename(string path) => new NSUrl(path);

    public NSUrl Append(string pathComponent, bool isDirectory) => new NSUrl(System.IO.Path.Combine(Path, pathComponent));
  }

  public interface INSFilePresenter
  {
    NSUrl PresentedItemUrl { get; }

    void PresentedItemChanged();
  }

  public class NSFileCoordinator
  {
    static readonly List<INSFilePresenter> presenters = new List<INSFilePresenter>();

    static readonly Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>();

    public static void AddFilePresenter(INSFilePresenter filePresenter)
    {
      var folder = System.IO.Path.GetDirectoryName(filePresenter.PresentedItemUrl.Path);
      lock (presenters)
      {
        presenters.Add(filePresenter);
        if (!watchers.ContainsKey(folder))
        {
          var watcher = new FileSystemWatcher(folder);
          watcher.Changed += Changed;
          watcher.Created += Changed;
          watcher.EnableRaisingEvents = true;
          watchers.Add(folder, watcher);
        }
      }
    }

    static void Changed(object sender, FileSystemEventArgs e)
    {
      List<INSFilePresenter> changed;
      lock (presenters)
        changed = presenters.FindAll(presenter => presenter.PresentedItemUrl.Path == e.FullPath);
      foreach (var presenter in changed)
        presenter.PresentedItemChanged();
    }
  }
}
