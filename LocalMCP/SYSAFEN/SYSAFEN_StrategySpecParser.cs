using BBT_McpServer.Specs;

namespace SYSAFEN_McpServer.Specs;

/// <summary>The spec parser under its SYSAFEN_ name.</summary>
public class SYSAFEN_StrategySpecParser : BBT_StrategySpecParser;
