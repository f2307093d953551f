// Stand-in for the OpenAI-style chat completions API that Polisher calls: it "polishes" by
// removing the fillers 嗯, 呃 and 啊 and closing the text with 。 when it has no end punctuation.
using System.Text.Json;

namespace WelneZo.Stubs;

public static class ChatStub
{
    public static void Map(WebApplication app) => app.MapPost("/chat/completions", async (HttpContext context) =>
    {
        if (StubServer.Bearer(context) is null) return Results.Unauthorized();
        using var body = await JsonDocument.ParseAsync(context.Request.Body);
        var user = body.RootElement.GetProperty("messages").EnumerateArray()
            .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
        return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = Polish(user) } } } });
    });

    public static string WithoutFillers(string text) => string.Concat(text.Where(c => c is not ('嗯' or '呃' or '啊')));

    public static string Polish(string text)
    {
        var kept = WithoutFillers(text).Trim();
        return kept.Length == 0 || "。！？.!?".Contains(kept[^1]) ? kept : kept + "。";
    }
}
