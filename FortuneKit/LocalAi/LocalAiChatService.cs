/*
 * Assistant chat through the local server: the context goes in as the system message and the
 * question as the user message. When the server is not available or fails, the reply given at
 * construction is returned instead.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.LocalAi;

/// <summary>ローカルAIのチャット。使えないときは固定の案内文を返す。</summary>
public sealed class LocalAiChatService(LlamaServerHost host, string unavailableReply) : ILocalAiChat
{
    public async Task<string> AskAsync(string question, string context, CancellationToken cancellationToken) =>
        await host.CompleteAsync(context, question, cancellationToken) ?? unavailableReply;
}
