/*
 * Holds the folder lists for each library kind, single black-hole folders, a cache folder and the
 * file manager roots, and derives combined lists from them. AllLibraryPaths flattens the five
 * library lists and appends each black-hole folder that is set, and AllManagedPaths extends that
 * result with the file manager roots.
 */
using Alessandria.ContractResolvers;
using System.Collections.Generic;
using System.Linq;

namespace Alessandria.Models.Configuration
{
  public class PathsConfig
  {
    public List<string> MusicLibraryFolderPaths { get; set; } = new List<string>();
    public List<string> ComicLibraryFolderPaths { get; set; } = new List<string>();
    public List<string> ShowLibraryFolderPaths { get; set; } = new List<string>();
    public List<string> MovieLibraryFolderPaths { get; set; } = new List<string>();
    public List<string> BookLibraryFolderPaths { get; set; } = new List<string>();
    public string BookLibraryBlackHoleFolderPath { get; set; }
    public string ComicLibraryBlackHoleFolderPath { get; set; }
    public string MovieLibraryBlackHoleFolderPath { get; set; }
    public string CacheFolderPath { get; set; }
    public List<string> FileManagerRootPaths { get; set; } = new List<string>();
    [PersistIgnore]
    public List<string> AllLibraryPaths
    {
      get
      {
        // Builds a new list on every call in the order music, comic, show, movie, book; for
        // example, one music folder, one book folder and a book black-hole folder give three
        // entries.
        var allPaths = new List<List<string>>()
        {
          this.MusicLibraryFolderPaths,
          this.ComicLibraryFolderPaths,
          this.ShowLibraryFolderPaths,
          this.MovieLibraryFolderPaths,
          this.BookLibraryFolderPaths,
        }.SelectMany(x => x).ToList();
        // Null black-hole folders are skipped but empty strings are added, and these are appended
        // in the order movie, comic, book.
        if (this.MovieLibraryBlackHoleFolderPath != null)
          allPaths.Add(this.MovieLibraryBlackHoleFolderPath);
        if (this.ComicLibraryBlackHoleFolderPath != null)
          allPaths.Add(this.ComicLibraryBlackHoleFolderPath);
        if (this.BookLibraryBlackHoleFolderPath != null)
          allPaths.Add(this.BookLibraryBlackHoleFolderPath);

        return allPaths;
      }
    }
    [PersistIgnore]
    public List<string> AllManagedPaths
    {
      get
      {
        // Appending here leaves the configured lists unchanged because AllLibraryPaths returns a
        // fresh list; a path present in both sources appears twice.
        var allPaths = this.AllLibraryPaths;
        allPaths.AddRange(this.FileManagerRootPaths);

        return allPaths;
      }
    }
  }
}
