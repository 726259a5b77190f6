/*
 * Keeps the signed-in user in one static, process-wide slot; the derived properties return 0,
 * "Unknown" or "Customer" while it is null, and Role also maps blank or
 * "System.Windows"-containing values to "Customer".
 */
namespace OBRENEX;
public class CurrentUser
{
    public static Models.User? Instance { get; set; }

    public static int UserId => Instance?.Id ?? 0;
    public static string UserName => Instance?.Username ?? "Unknown";
    public static string FullName => Instance?.FullName ?? "Unknown";

    public static string Role
    {
        get
        {
            var role = Instance?.Role ?? "Customer";

            if (string.IsNullOrWhiteSpace(role) || role.Contains("System.Windows"))
            {
                return "Customer";
            }

            return role;
        }
    }

    public static void Clear()
    {
        Instance = null;
    }
}
