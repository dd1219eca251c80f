/*
 * Classes for System.Text.Json to bind Open Library answers, each JsonPropertyName mapping the
 * service's snake_case key to a PascalCase property. Editions, works and authors point at one
 * another through KeyReference, which carries only a key, not the referenced record.
 */
using System.Text.Json.Serialization;

namespace Alessandria.Models.OpenLibrary
{
    /// <summary>
    /// Answer of /search.json.
    /// </summary>
    public class SearchResult
    {
        [JsonPropertyName("docs")]
        public List<SearchResultDoc> Docs { get; set; } = [];
    }

    public class SearchResultDoc
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; }
        /// <summary>
        /// Nullable, so an absent key stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("first_publish_year")]
        public int? FirstPublishYear { get; set; }
        /// <summary>
        /// No initializer here, nor on Publishers, Isbn13 and Works, so these stay null when the
        /// key is absent, unlike Docs, Entries and Authors.
        /// </summary>
        [JsonPropertyName("author_name")]
        public List<string> AuthorName { get; set; }
        [JsonPropertyName("cover_i")]
        public long? CoverI { get; set; }
    }

    /// <summary>
    /// Answer of /works/{id}/editions.json.
    /// </summary>
    public class EditionsList
    {
        [JsonPropertyName("entries")]
        public List<Edition> Entries { get; set; } = [];
    }

    /// <summary>
    /// Answer of /books/{id}.json, and one entry of an editions list.
    /// </summary>
    public class Edition
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; }
        /// <summary>
        /// Kept as a string; no date parsing is done here.
        /// </summary>
        [JsonPropertyName("publish_date")]
        public string PublishDate { get; set; }
        [JsonPropertyName("publishers")]
        public List<string> Publishers { get; set; }
        [JsonPropertyName("isbn_13")]
        public List<string> Isbn13 { get; set; }
        [JsonPropertyName("works")]
        public List<KeyReference> Works { get; set; }
    }

    /// <summary>
    /// Answer of /works/{id}.json.
    /// </summary>
    public class Work
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }
        [JsonPropertyName("authors")]
        public List<WorkAuthor> Authors { get; set; } = [];
    }

    public class WorkAuthor
    {
        /// <summary>
        /// Each authors entry wraps the reference in an author object, so the key is at
        /// Authors[i].Author.Key.
        /// </summary>
        [JsonPropertyName("author")]
        public KeyReference Author { get; set; }
    }

    public class KeyReference
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
    }

    /// <summary>
    /// Answer of /authors/{id}.json.
    /// </summary>
    public class Author
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
