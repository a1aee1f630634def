/*
 * Checks that activity entries persist and export in user-facing wording. One ActivityLogService
 * writes entries into the test's own data folder, and a second instance reads them back.
 * ActivityExportFormatter then turns those entries into CSV and JSON, where raw error codes are
 * replaced by mapped summaries. Further tests cover recovery from a damaged log file and the
 * summary that TemplateSyncActivityWriter records.
 */
using System.Text.Json;
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class ActivityLogTests : ProgramTest
{
    [Fact]
    public void EntriesSurviveARestartAndExportInUserFacingWording()
    {
        var log = new ActivityLogService();
        log.Add("Template Sync", "Sales, East", "Info", "No template changes were found.");
        log.Add("Create User", "jdoe@corp.test", "Error", "Failure. ErrorCode=DuplicateUsername; Message=A user with this username or DN already exists.");
        log.Add("Export", "=HYPERLINK(\"x\")", "Success", "Report written.");

        // A new instance has no state of its own, so matching items prove the entries were written
        // to disk and read back.
        var reloaded = new ActivityLogService();
        Assert.Equal(log.Items.Select(item => (item.Action, item.Target, item.Details)), reloaded.Items.Select(item => (item.Action, item.Target, item.Details)));

        // The rows come out newest first: the Export entry added last is row 1 and the Template
        // Sync entry added first is row 3.
        var csv = ActivityExportFormatter.BuildCsv(reloaded.Items).Split(Environment.NewLine);
        Assert.Equal("Timestamp,Action,Target,Status,Summary,Details", csv[0]);
        // The [19..] slice drops a 19-character timestamp so the check starts at the comma. A
        // target that begins with '=' gets a leading apostrophe and is quoted, with its inner
        // quotes doubled.
        Assert.StartsWith(",Export,\"'=HYPERLINK(\"\"x\"\")\",Success,", csv[1][19..]);
        // The Summary column drops the "ErrorCode=" prefix and the "or DN" wording of the raw
        // details.
        Assert.Contains(",Create User,jdoe@corp.test,Error,A user with this username already exists.,", csv[2]);
        Assert.Contains(",Template Sync,\"Sales, East\",Info,", csv[3]);

        var json = ActivityExportFormatter.BuildJson(reloaded.Items);
        Assert.DoesNotContain("ErrorCode=", json);
        Assert.Equal("Export", JsonDocument.Parse(json).RootElement[0].GetProperty("Action").GetString());
    }

    [Fact]
    public void DamagedLogFileStartsAnEmptyLogThatKeepsWorking()
    {
        Directory.CreateDirectory(RuntimeDataPaths.Root);
        // This is invalid JSON, written before any service reads the file.
        File.WriteAllText(RuntimeDataPaths.File("activity-log.json"), "{ not json");

        var log = new ActivityLogService();
        Assert.Empty(log.Items);
        log.Add("Directory Connected", "corp.test", "Success", "Directory connection established.");
        // A fresh instance finds exactly one entry, so the Add after recovery replaced the damaged
        // file.
        Assert.Single(new ActivityLogService().Items);
    }

    [Fact]
    public void TemplateSyncRecordsItsSummaryThroughTheSixArgumentAdd()
    {
        var log = new ActivityLogService();
        // TemplateSyncResult.Success(2) gives a count-based summary, while the details carry the
        // fixed all-synchronized sentence.
        TemplateSyncActivityWriter.Record(log, "Machine store", TemplateSyncResult.Success(2));

        var item = Assert.Single(log.Items);
        Assert.Equal("2 templates synchronized successfully.", item.Summary);
        Assert.Equal("All configured templates were synchronized successfully.", item.Details);
    }
}
