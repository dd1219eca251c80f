/*
 * Holds default name templates in Handlebars syntax; triple braces emit values unescaped, and #if
 * blocks leave out parts whose field is empty.
 */
namespace Alessandria.Models.Configuration
{
  public class MaintenanceConfig
  {
    /// <summary>
    /// The verbatim string keeps its newlines and indentation, so they appear in the rendered text
    /// unless it is trimmed afterwards; Volume 2, Number 5 and Year 2020 yield " V2 #5 (2020".
    /// </summary>
    public string ComicIssueNaming { get; set; } = @"
        {{#if ProposedSeriesTitle}}
          {{{ProposedSeriesTitle}}}
        {{else}}
          {{{Parent.Title}}}
        {{/if}}
        {{#if Volume}} V{{Volume}}{{/if}}
        {{#if Number}} #{{Number}}{{/if}}
        {{#if Year}} ({{Year}}
          {{#if Month}}-{{Month}}{{/if}})
        {{/if}}
        {{Extension}}
      ";
    public string ComicSeriesNaming { get; set; } = @"{{{Title}}}{{#if Year}} ({{Year}}){{/if}}";
    public string TrackExportNaming { get; set; } = @"{{{Title}}}{{#if Year}} ({{Year}}){{/if}}";

    public string EpubNaming { get; set; } = @"
      {{{PrimaryAuthorName}}} 
      {{#if SeriesName}} - {{{SeriesName}}}[{{FormattedSeriesOrder}}]{{/if}} - {{{Title}}}
      {{#if Year}} (
        {{Year}}
        {{#if ISBN}}, {{ISBN}}{{/if}}
      )
      {{/if}}
    ";
  }
}
