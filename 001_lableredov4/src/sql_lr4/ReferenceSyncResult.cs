/*
 * Holds an operation's outcome: a success flag, error text, a list of missing order names and a
 * flag that the line database fonts were replaced.
 */
namespace sql_lr4;

public class ReferenceSyncResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = "";
    public List<string> MissingOrders { get; set; } = new();
    // Шрифты БД линии были заменены.
    public bool IsFontsUpdated { get; set; }

    /// <summary>
    /// The failed result leaves MissingOrders empty and IsFontsUpdated false.
    /// </summary>
    public static ReferenceSyncResult Fail(string message) =>
        new() { Success = false, ErrorMessage = message };
}
