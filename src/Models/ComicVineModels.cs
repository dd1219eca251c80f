/*
 * Defines the shapes of Comic Vine API JSON responses, with snake_case property names matching the
 * JSON keys. ComicVineResponse<T> wraps one page of results together with paging counts, a status
 * code and an error string. T is a record type such as ComicVineVolume or ComicVineIssue. Both
 * record types carry an Image holding URLs for several sizes, and an issue also embeds its volume.
 */
namespace Alessandria.Models
{
    #region Response classes

    //Generated from https://json2csharp.com/csharp
    public class Image
    {
        public string icon_url { get; set; }
        public string medium_url { get; set; }
        public string screen_url { get; set; }
        public string small_url { get; set; }
        public string super_url { get; set; }
        public string thumb_url { get; set; }
        public string tiny_url { get; set; }
    }

    public class ComicVineResponse<T>
    {
        //Generated from https://json2csharp.com/csharp
        public string error { get; set; }
        public int limit { get; set; }
        public int offset { get; set; }
        public int number_of_page_results { get; set; }
        public int number_of_total_results { get; set; }
        public int status_code { get; set; }
        /// <summary>
        /// Generic, so one wrapper shape serves lists of ComicVineVolume as well as ComicVineIssue.
        /// </summary>
        public List<T> results { get; set; }
    }

    public class ComicVineVolume
    {
        //Generated from https://json2csharp.com/csharp
        public string api_detail_url { get; set; }
        public int count_of_issues { get; set; }
        public int id { get; set; }
        public Image image { get; set; }
        public string name { get; set; }
        public string site_detail_url { get; set; }
        public string start_year { get; set; }
        public string description { get; set; }
    }

    public class ComicVineIssue
    {
        //Generated from https://json2csharp.com/csharp
        public string api_detail_url { get; set; }
        public int id { get; set; }
        public Image image { get; set; }
        public string issue_number { get; set; }
        public string name { get; set; }
        public string site_detail_url { get; set; }
        public string store_date { get; set; }
        /// <summary>
        /// An issue nests a whole ComicVineVolume, so the volume's id, name and image arrive with
        /// the issue.
        /// </summary>
        public ComicVineVolume volume { get; set; }
    }

    #endregion Response classes
}
