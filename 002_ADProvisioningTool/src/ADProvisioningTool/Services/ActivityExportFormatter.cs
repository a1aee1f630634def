/*
 * Turns activity records into CSV or indented JSON text for export. Both paths first pass each
 * item through ActivityMessageMapper.ToUserFacing and then sort newest first. Exports therefore
 * show the rewritten summary, details and normalized status, not the stored raw text.
 */
using System.Text;
using System.Text.Json;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

public static class ActivityExportFormatter
{
    public static string BuildCsv(IEnumerable<ActivityItem> items)
    {
        var builder = new StringBuilder();
        // The header order must match the field order written for each row below.
        builder.AppendLine("Timestamp,Action,Target,Status,Summary,Details");
        foreach (var item in items.Select(ActivityMessageMapper.ToUserFacing).OrderByDescending(item => item.Timestamp))
        {
            builder.AppendLine(string.Join(",", [
                CsvValueSanitizer.Escape(item.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")),
                CsvValueSanitizer.Escape(item.Action),
                CsvValueSanitizer.Escape(item.Target),
                CsvValueSanitizer.Escape(item.Status),
                CsvValueSanitizer.Escape(item.Summary),
                CsvValueSanitizer.Escape(item.UserFacingDetails)
            ]));
        }

        return builder.ToString();
    }

    public static string BuildJson(IEnumerable<ActivityItem> items)
    {
        // Projects each item to an anonymous object so only these six properties are serialized;
        // the Details and CreateUserDetails of ActivityItem are left out.
        return JsonSerializer.Serialize(
            items.Select(ActivityMessageMapper.ToUserFacing)
                .OrderByDescending(item => item.Timestamp)
                .Select(item => new
                {
                    item.Timestamp,
                    item.Action,
                    item.Target,
                    item.Status,
                    item.Summary,
                    item.UserFacingDetails
                }),
            new JsonSerializerOptions { WriteIndented = true });
    }
}
