/*
 * Saves chats through AiChatHistoryStore and lists the folder back, checking the order and that no
 * temporary files remain.
 */
using Calvavio.ErcDesigner.Services.AISupport;
using Xunit;

namespace Calvavio.Desktop.Tests.Designer;

public class AiChatHistoryStoreTests
{
    [Fact]
    public async Task SavedChatsAreWrittenAndListedNewestFirst()
    {
        var dir = Directory.CreateTempSubdirectory("aichats").FullName;
        try
        {
            var store = new AiChatHistoryStore();
            // a.json is saved twice and only the second title must be listed, so a later save to
            // the same path replaces the earlier one.
            store.Save(Path.Combine(dir, "a.json"), """{"Title":"Draft","UpdatedAt":"2026-01-01T10:00:00"}""");
            store.Save(Path.Combine(dir, "a.json"), """{"Title":"Lock help","UpdatedAt":"2026-01-01T10:00:00"}""");
            store.Save(Path.Combine(dir, "b.json"), """{"Title":"Lights","UpdatedAt":"2026-01-02T10:00:00"}""");
            // FlushAsync is awaited before listing so that every save has been written to the
            // folder.
            await store.FlushAsync();

            var chats = await AiChatHistoryStore.ListAsync(dir);

            // b's UpdatedAt is a day after a's, so Lights is listed first.
            Assert.Equal(["Lights", "Lock help"], chats.Select(chat => chat.Title));
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        }
        finally
        {
            // The folder is deleted even when an assertion fails.
            Directory.Delete(dir, true);
        }
    }
}
