namespace BrinoRex.AI.Abstractions;

/// <summary>Builds a chat-model harness for a provider context over a tool dispatcher.</summary>
public delegate IBrinoRexAgentHarness ChatHarnessFactory(BrinoRexAgentHarnessContext context, IBrinoRexToolDispatcher dispatcher);

/// <summary>Builds the harness of an agent CLI (Codex, Claude Code …) for a provider context; null for an unknown CLI.</summary>
public delegate IBrinoRexAgentHarness? StructuredCliHarnessFactory(BrinoRexAgentHarnessContext context);

/// <summary>Builds the OpenClaw gateway harness for a provider context.</summary>
public delegate IBrinoRexAgentHarness OpenClawHarnessFactory(BrinoRexAgentHarnessContext context);
