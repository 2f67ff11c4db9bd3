namespace BrinoRex.AI.Abstractions;

/// <summary>Builds a chat-model harness for a provider context over a tool dispatcher.</summary>
public delegate IBrinoRexAgentHarness ChatHarnessFactory(BrinoRexAgentHarnessContext context, IBrinoRexToolDispatcher dispatcher);
