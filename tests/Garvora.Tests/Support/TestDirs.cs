namespace Garvora.Tests;

/// <summary>Временные папки тестов.</summary>
internal static class TestDirs
{
    /// <summary>Удаляет папку теста; запись, которую фоновая задача закончила после теста, не валит его.</summary>
    public static void Remove(string dir)
    {
        for (var i = 0; i < 5 && Directory.Exists(dir); i++)
        {
            try { Directory.Delete(dir, true); }
            catch (IOException) { Thread.Sleep(50); }
        }
    }
}
