/*
 * Root settings object grouping the paths, streaming, integration and maintenance sections, each
 * created with defaults so that none is null on a new instance.
 */
using Alessandria.ContractResolvers;
using System;

namespace Alessandria.Models.Configuration
{
  public class Configuration
  {
    [PersistIgnore]
    public string HangFirePath { get; set; }
    internal TimeSpan SessionInactivityExpiration { get; set; } = new TimeSpan(24, 0, 0);
    public PathsConfig Paths { get; set; } = new PathsConfig();
    /// <summary>
    /// Video and audio get separate instances with identical defaults, so editing one section
    /// leaves the other unchanged.
    /// </summary>
    public StreamingConfig VideoStreaming { get; set; } = new StreamingConfig() { StreamAnalysisMode = "metadata", StaticStreamConversionMode = "none", SendChunked = true };
    public StreamingConfig AudioStreaming { get; set; } = new StreamingConfig() { StreamAnalysisMode = "metadata", StaticStreamConversionMode = "none", SendChunked = true };
    public IntegrationsConfig Integrations { get; set; } = new IntegrationsConfig();
    public MaintenanceConfig Maintenance { get; set; } = new MaintenanceConfig();
  }
}
