using BBT_McpServer.Specs;

namespace SYSAFEN_McpServer.Specs;

/// <summary>The canonicalizer under its SYSAFEN_ name: the same rules, nothing added.</summary>
public class SYSAFEN_StrategySpecCanonicalizer : BBT_StrategySpecCanonicalizer;
