using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

namespace ZhouyiPro.Tests.LocalAi;

/// <summary>
/// DisableParallelization stops this collection from running at the same time as any other test.
/// </summary>
[CollectionDefinition(nameof(LocalAiCollection), DisableParallelization = true)]
public sealed class LocalAiCollection;

// PATH is shared by the whole process, so these tests run alone; the other variables get names of their own.
[Collection(nameof(LocalAiCollection))]
public sealed class LocalAiTests : IDisposable
{
    private const string Trailer = "本鑑定は傾向の整理としてお読みください。";
    private const string Unavailable = "このPCではAIが使えません。";
    /// <summary>
    /// Has runs of spaces and blank lines, so the server and offline results can be told apart.
    /// </summary>
    private const string Reading = "  第一行   です \n\n\n第二行";
    /// <summary>
    /// The post names a customer, and that name must not reach the draft.
    /// </summary>
    private static readonly SocialPostRequest Post = new("本卦: 第1卦 乾為天／テーマ: 仕事\n相談者 山田 花子 さん", ["易占", "#周易"], ["山田 花子"]);
    private readonly string _dir = Directory.CreateTempSubdirectory("zp-ai-").FullName;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which keeps the variable names below
    /// unique to each test instance.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N");
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public LocalAiTests()
    {
        File.WriteAllText(Path.Combine(_dir, "model.gguf"), "not a real model");
        Environment.SetEnvironmentVariable(ModelVariable, Path.Combine(_dir, "model.gguf"));
    }

    private string ModelVariable => "ZP_TEST_MODEL_" + _id;
    private string DisableVariable => "ZP_TEST_DISABLE_" + _id;

    /// <summary>
    /// The defaults use an empty hash and a size of 0.
    /// </summary>
    private LocalAiOptions Options(string url = "http://127.0.0.1:9/", string sha = "", long bytes = 0) =>
        new("ZhouyiProTest", DisableVariable, ModelVariable, "model.gguf", url, sha, bytes);

    /// <summary>
    /// Single throws if the "LlamaServerStandInDir" metadata entry is missing or appears more than
    /// once.
    /// </summary>
    private static string StandInDir => typeof(LocalAiTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "LlamaServerStandInDir").Value!;

    private static async Task<(PolishResult Polish, string Answer, SocialPostDraft Post)> RunJobs(LlamaServerHost host)
    {
        // Each job is given its offline fallback, and that fallback answers when the host cannot
        // run.
        var polish = new PolishReadingTextUseCase(new LlamaServerTextPolisher(host, "鑑定文を整えてください。", new OfflineTextPolisher(Trailer)));
        var chat = new AskAiAssistantUseCase(new LocalAiChatService(host, Unavailable));
        var post = new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer()));
        return (await polish.ExecuteAsync(Reading), await chat.ExecuteAsync("互卦とは 何ですか？", "用語辞典: 互卦は…"), await post.ExecuteAsync(Post));
    }

    /// <summary>
    /// The draft must keep the hexagram and the hashtags (the tag "易占" is written with a '#') and
    /// must drop both parts of the customer's name.
    /// </summary>
    private static void AssertPostIsClean(SocialPostDraft draft)
    {
        Assert.Contains("乾為天", draft.Text);
        Assert.Contains("#易占 #周易", draft.Text);
        Assert.DoesNotContain("花子", draft.Text);
        Assert.DoesNotContain("山田", draft.Text);
    }

    [Fact]
    public async Task JobsAreAnsweredByTheServer()
    {
        Environment.SetEnvironmentVariable("PATH", StandInDir + Path.PathSeparator + _path);
        using var host = new LlamaServerHost(Options());

        var (polish, answer, post) = await RunJobs(host);

        Assert.True(host.IsAvailable());
        // With the server, runs of spaces are collapsed and blank lines are removed, and the mode
        // message names the local AI.
        Assert.Equal(new PolishResult("第一行 です\n第二行", "ローカルAIで鑑定文を整えました。"), polish);
        Assert.Equal("互卦とは 何ですか？", answer);
        AssertPostIsClean(post);
        Assert.Equal("ローカルAIで下書きを作りました。", post.Mode);
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("no program")]
    [InlineData("no model")]
    public async Task FallbacksAnswerWhenTheServerCannotRun(string cause)
    {
        // For "no program", PATH holds only the temporary folder, which contains no server
        // program.
        Environment.SetEnvironmentVariable("PATH", cause == "no program" ? _dir : StandInDir + Path.PathSeparator + _path);
        if (cause == "disabled") Environment.SetEnvironmentVariable(DisableVariable, "1");
        if (cause == "no model") File.Delete(Path.Combine(_dir, "model.gguf"));
        using var host = new LlamaServerHost(Options());

        var (polish, answer, post) = await RunJobs(host);

        Assert.False(host.IsAvailable());
        // The offline result collapses runs of spaces without trimming, so the leading pair
        // becomes one space. It keeps a single blank line between the two lines and appends the
        // trailer after another blank line.
        Assert.Equal(" 第一行 です\n\n第二行\n\n" + Trailer, polish.Text);
        // Polishing the offline result again leaves it unchanged, so the trailer is not added a
        // second time.
        Assert.Equal(polish.Text, (await new OfflineTextPolisher(Trailer).PolishAsync(polish.Text, default)).Text);
        Assert.Equal(Unavailable, answer);
        AssertPostIsClean(post);
        Assert.Equal("ローカルAIが使えないため、定型の下書きを作りました。", post.Mode);
    }

    [Theory]
    [InlineData(0, true, true)]
    [InlineData(0, false, false)]
    [InlineData(1, true, false)]
    public async Task DownloaderKeepsOnlyAMatchingModel(int extraBytes, bool rightHash, bool expected)
    {
        byte[] payload = RandomNumberGenerator.GetBytes(200_000);
        // The second case uses a hash that does not match the payload.
        string sha = rightHash ? Convert.ToHexString(SHA256.HashData(payload)) : new string('0', 64);
        // Binds port 0 so the system picks a free port, reads that port, then releases it for
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Serves exactly one request with the payload, then closes the response.
        var serve = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(payload);
            context.Response.Close();
        });
        // Points the model at a "models" subfolder that does not exist yet.
        Environment.SetEnvironmentVariable(ModelVariable, Path.Combine(_dir, "models", "model.gguf"));
        // The expected size is the payload length plus extraBytes. With 1 extra byte the download
        // must be rejected even though the hash is correct.
        var downloader = new LocalModelDownloader(Options($"http://127.0.0.1:{port}/model.gguf", sha, payload.Length + extraBytes));

        Assert.Equal(expected, await downloader.DownloadAsync());
        // Waits for the server task, so any error on the server side surfaces in the test.
        await serve;

        Assert.Equal(expected, downloader.IsModelPresent());
        Assert.Equal(expected, File.Exists(downloader.TargetPath));
        // No ".part" file may be left behind, whether the download is kept or rejected.
        Assert.False(File.Exists(downloader.TargetPath + ".part"));
        if (expected) Assert.Equal(payload, File.ReadAllBytes(downloader.TargetPath));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable(ModelVariable, null);
        Environment.SetEnvironmentVariable(DisableVariable, null);
        Directory.Delete(_dir, recursive: true);
    }
}
