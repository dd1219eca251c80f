/*
 * Defines the types that System.Text.Json fills from a book search response. SearchResult wraps a
 * Result, which holds the matching editions, edition counts, language aggregations, timing figures
 * and an echo of the query. Each EditionList entry nests its own authors, format, share links,
 * affiliate links, statistics and timings, and Statistics in turn nests star ratings with a
 * five-key distribution. JsonPropertyName attributes tie each property to its exact JSON key, so
 * renaming a C# property is harmless but changing an attribute string breaks binding for that
 * field. TokenRequest stands apart from the response types as an internal request body carrying a
 * grant type and client credentials.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alessandria.Models.Anobii
{
  public class Affiliates
  {
    /// <summary>
    /// The JSON key is a country code, so only the links listed under "IT" are bound;
    /// System.Text.Json ignores other country keys by default.
    /// </summary>
    [JsonPropertyName("IT")]
    public List<string> IT { get; set; }
  }

  public class Aggregations
  {
    [JsonPropertyName("languages")]
    public List<Language> Languages { get; set; }
  }

  public class Author
  {
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("url")]
    public string Url { get; set; }
  }

  public class BooksIsbn
  {
    /// <summary>
    /// These keys contain a literal dot, so they match JSON properties named exactly "books.isbn"
    /// and "books.ean", not a nested path.
    /// </summary>
    [JsonPropertyName("books.isbn")]
    public string Isbn { get; set; }
    [JsonPropertyName("books.ean")]
    public string Ean { get; set; }
  }

  public class Distribution
  {
    /// <summary>
    /// The JSON keys "1" to "5" are not valid C# identifiers, so the attributes map them onto _1 to
    /// _5, each an integer count.
    /// </summary>
    [JsonPropertyName("1")]
    public int _1 { get; set; }

    [JsonPropertyName("2")]
    public int _2 { get; set; }

    [JsonPropertyName("3")]
    public int _3 { get; set; }

    [JsonPropertyName("4")]
    public int _4 { get; set; }

    [JsonPropertyName("5")]
    public int _5 { get; set; }
  }

  public class EditionList
  {
    /// <summary>
    /// Id is bound as a string while EditionId and FamilyId are numeric, so the three values cannot
    /// be compared or swapped directly.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("edition_id")]
    public int EditionId { get; set; }
    [JsonPropertyName("family_id")]
    public int FamilyId { get; set; }
    [JsonPropertyName("encrypt_id")]
    public string EncryptId { get; set; }
    /// <summary>
    /// Edition and Subtitle are typed as object, so they accept any JSON kind and come back as
    /// JsonElement values or null, which callers must inspect before use.
    /// </summary>
    [JsonPropertyName("edition")]
    public object Edition { get; set; }
    [JsonPropertyName("url")]
    public string Url { get; set; }
    /// <summary>
    /// The publish date stays as raw text; no date parsing happens during binding.
    /// </summary>
    [JsonPropertyName("publish_date")]
    public string PublishDate { get; set; }
    [JsonPropertyName("ean")]
    public string Ean { get; set; }
    [JsonPropertyName("language")]
    public string Language { get; set; }
    [JsonPropertyName("title")]
    public string Title { get; set; }
    [JsonPropertyName("subtitle")]
    public object Subtitle { get; set; }
    [JsonPropertyName("isbn")]
    public string Isbn { get; set; }
    /// <summary>
    /// Numeric and boolean fields use non-nullable types, so a JSON null or a quoted number for
    /// them makes System.Text.Json throw instead of yielding zero or false.
    /// </summary>
    [JsonPropertyName("pages_count")]
    public int PagesCount { get; set; }
    [JsonPropertyName("publisher")]
    public string Publisher { get; set; }
    [JsonPropertyName("series")]
    public string Series { get; set; }
    [JsonPropertyName("index_in_series")]
    public string IndexInSeries { get; set; }
    [JsonPropertyName("locked")]
    public bool Locked { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("authors")]
    public List<Author> Authors { get; set; }
    [JsonPropertyName("format")]
    public Format Format { get; set; }
    [JsonPropertyName("has_cover")]
    public bool HasCover { get; set; }
    [JsonPropertyName("image_width")]
    public int ImageWidth { get; set; }
    [JsonPropertyName("image_height")]
    public int ImageHeight { get; set; }
    [JsonPropertyName("cover_url_template")]
    public string CoverUrlTemplate { get; set; }
    [JsonPropertyName("share")]
    public Share Share { get; set; }
    [JsonPropertyName("affiliates")]
    public Affiliates Affiliates { get; set; }
    [JsonPropertyName("statistics")]
    public Statistics Statistics { get; set; }
    [JsonPropertyName("performance")]
    public Performance Performance { get; set; }
  }

  /// <summary>
  /// EditionStars and Stars have the same fields and share the Distribution type, but they bind to
  /// the separate "edition_stars" and "stars" keys of Statistics.
  /// </summary>
  public class EditionStars
  {
    [JsonPropertyName("average")]
    public double Average { get; set; }
    [JsonPropertyName("count")]
    public int Count { get; set; }
    [JsonPropertyName("distribution")]
    public Distribution Distribution { get; set; }
  }

  public class Format
  {
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("key")]
    public string Key { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
  }

  public class Language
  {
    /// <summary>
    /// The property is named Lang because C# forbids a member with the same name as its enclosing
    /// type, Language.
    /// </summary>
    [JsonPropertyName("language")]
    public string Lang { get; set; }
    [JsonPropertyName("count")]
    public int Count { get; set; }
  }

  public class Params
  {
    /// <summary>
    /// The same "books.isbn" key wraps a BooksIsbn object, whose own keys are again dotted, so the
    /// JSON nests one dotted key inside another.
    /// </summary>
    [JsonPropertyName("books.isbn")]
    public BooksIsbn BooksIsbn { get; set; }
  }

  public class Performance
  {
    /// <summary>
    /// Every timing is a double under its own key; Total is bound as sent and is not summed from
    /// the other fields here.
    /// </summary>
    [JsonPropertyName("description")]
    public double Description { get; set; }
    [JsonPropertyName("personal")]
    public double Personal { get; set; }
    [JsonPropertyName("authors")]
    public double Authors { get; set; }
    [JsonPropertyName("format")]
    public double Format { get; set; }
    [JsonPropertyName("cover")]
    public double Cover { get; set; }
    [JsonPropertyName("affiliates")]
    public double Affiliates { get; set; }
    [JsonPropertyName("statistics")]
    public double Statistics { get; set; }
    [JsonPropertyName("render")]
    public double Render { get; set; }
    [JsonPropertyName("mongo_book")]
    public double MongoBook { get; set; }
    [JsonPropertyName("es_search")]
    public double EsSearch { get; set; }
    [JsonPropertyName("total")]
    public double Total { get; set; }
  }

  public class Query
  {
    [JsonPropertyName("type")]
    public string Type { get; set; }
    [JsonPropertyName("debug_type")]
    public string DebugType { get; set; }
    /// <summary>
    /// Keyword is object, so it can arrive as null or as any JSON kind.
    /// </summary>
    [JsonPropertyName("keyword")]
    public object Keyword { get; set; }
    [JsonPropertyName("params")]
    public Params Params { get; set; }
  }

  public class Result
  {
    /// <summary>
    /// EditionCount and EditionTotal are bound independently; nothing checks them against the
    /// length of EditionList.
    /// </summary>
    [JsonPropertyName("edition_list")]
    public List<EditionList> EditionList { get; set; }
    [JsonPropertyName("edition_count")]
    public int EditionCount { get; set; }
    [JsonPropertyName("edition_total")]
    public int EditionTotal { get; set; }
    [JsonPropertyName("aggregations")]
    public Aggregations Aggregations { get; set; }
    [JsonPropertyName("performance")]
    public Performance Performance { get; set; }
    [JsonPropertyName("query")]
    public Query Query { get; set; }
  }

  /// <summary>
  /// Root type to deserialize into; everything else is reached through Result.
  /// </summary>
  public class SearchResult
  {
    [JsonPropertyName("result")]
    public Result Result { get; set; }
  }

  public class Share
  {
    [JsonPropertyName("image_url")]
    public string ImageUrl { get; set; }
    [JsonPropertyName("instagram_url")]
    public string InstagramUrl { get; set; }
  }

  public class Stars
  {
    [JsonPropertyName("average")]
    public double Average { get; set; }
    [JsonPropertyName("count")]
    public int Count { get; set; }
    [JsonPropertyName("distribution")]
    public Distribution Distribution { get; set; }
  }

  public class Statistics
  {
    [JsonPropertyName("stars")]
    public Stars Stars { get; set; }
    [JsonPropertyName("edition_stars")]
    public EditionStars EditionStars { get; set; }
    [JsonPropertyName("edition_count")]
    public int EditionCount { get; set; }
    [JsonPropertyName("trade_count")]
    public int TradeCount { get; set; }
    [JsonPropertyName("work_trade_count")]
    public int WorkTradeCount { get; set; }
    [JsonPropertyName("review_count")]
    public int ReviewCount { get; set; }
    [JsonPropertyName("quote_count")]
    public int QuoteCount { get; set; }
    [JsonPropertyName("note_count")]
    public int NoteCount { get; set; }
    [JsonPropertyName("music_count")]
    public int MusicCount { get; set; }
    [JsonPropertyName("image_count")]
    public int ImageCount { get; set; }
    [JsonPropertyName("post_count")]
    public int PostCount { get; set; }
    [JsonPropertyName("cached")]
    public bool Cached { get; set; }
    [JsonPropertyName("library_count")]
    public int LibraryCount { get; set; }
    [JsonPropertyName("reading_count")]
    public int ReadingCount { get; set; }
  }

  /// <summary>
  /// A top-level class without an access modifier is internal, so only this assembly can use it;
  /// its keys follow the OAuth 2.0 token request parameter names.
  /// </summary>
  class TokenRequest
  {
    [JsonPropertyName("grant_type")]
    public string GrantType { get; set; }
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; }
    [JsonPropertyName("client_secret")]
    public string ClientSecret { get; set; }
  }
}
