using BBT_McpServer.Specs.Validation;

namespace SYSAFEN_McpServer.Specs.Validation;

/// <summary>The preflight validator under its SYSAFEN_ name.</summary>
public class SYSAFEN_StrategySpecPreflightValidator : BBT_StrategySpecPreflightValidator;
