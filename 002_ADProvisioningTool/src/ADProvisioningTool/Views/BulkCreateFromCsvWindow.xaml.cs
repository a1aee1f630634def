/*
 * Drives a WPF dialog that reads a user-supplied CSV of new accounts, checks each record against
 * local templates and settings, previews the outcome, and then creates the passing accounts one at
 * a time through AppServiceFactory.UserProvisioningService. Parsing flows from
 * ParseAndPreviewAsync through ParseCsvLines, HeadersMatch, MapRow and BuildPreviewRow.
 * ApplyCsvCollisionValidation then flags duplicates within the file before rows are sorted into
 * the passed and invalid collections. Those three ObservableCollection fields, plus the
 * _isExecuting and _hasExecutionStarted flags, are the shared state that UpdatePreviewState and
 * SetExecutionUiState turn into counters, card visibility and button states. While a run is in
 * progress, the window blocks closing through its own Close button, the Closing event and a greyed
 * system-menu Close item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ADProvisioningTool.Helpers;
using ADProvisioningTool.Services;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;
using Microsoft.Win32;

namespace ADProvisioningTool.Views;

public partial class BulkCreateFromCsvWindow : Window
{
    /// <summary>
    /// Offered as the downloadable template. It lists the same eight names in the same order as
    /// ExpectedHeaders, and the two must stay in step because only ExpectedHeaders is checked when
    /// a file is loaded.
    /// </summary>
    private const string SampleCsvHeader = "FirstName,LastName,Username,UPN,Password,Email,OuDistinguishedName,TemplateId";
    /// <summary>
    /// Defines both the required header order and the column count every data record must have.
    /// MapRow reads fields by these positions, so reordering this array without changing MapRow
    /// would put values into the wrong properties.
    /// </summary>
    private static readonly string[] ExpectedHeaders = { "FirstName", "LastName", "Username", "UPN", "Password", "Email", "OuDistinguishedName", "TemplateId" };
    /// <summary>
    /// Win32 calls used only by UpdateSystemCloseButtonState to grey out the Close item of the
    /// window's system menu during a run.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
    [DllImport("user32.dll")] private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    /// <summary>
    /// ScClose is the system-menu close command. MfByCommand makes EnableMenuItem treat it as a
    /// command ID rather than a position, and MfGrayed or MfEnabled picks the state.
    /// </summary>
    private const uint ScClose = 0xF060, MfByCommand = 0x00000000, MfEnabled = 0x00000000, MfGrayed = 0x00000001;
    private readonly LocalTemplateService _templateService = new();
    /// <summary>
    /// Holds rows with Status Pass before a run. During and after a run it holds the created rows
    /// (Status Created) along with any Pass rows not yet processed, so the Create button and
    /// counters read it by Status, not just by count.
    /// </summary>
    private readonly ObservableCollection<PreviewRow> _createdRows = new();
    /// <summary>
    /// Receives only rows whose create call reported failure during a run; parsing never adds to
    /// it.
    /// </summary>
    private readonly ObservableCollection<PreviewRow> _failedRows = new();
    /// <summary>
    /// Gets both rows with the wrong column count and rows that failed field or duplicate
    /// validation; these are never sent for creation.
    /// </summary>
    private readonly ObservableCollection<PreviewRow> _invalidRows = new();
    private SmoothScrollController? _bodyScrollController;
    /// <summary>
    /// Set when the first create run begins and cleared only by ResetPreviewState. It switches the
    /// section titles and keeps the progress panel and its summary visible after the run.
    /// </summary>
    private bool _hasExecutionStarted;
    /// <summary>
    /// True only while CreateValidUsersButton_Click is looping. The file, sample, close and create
    /// handlers and the Closing event check it to block re-entry and closing mid-run.
    /// </summary>
    private bool _isExecuting;

    public BulkCreateFromCsvWindow()
    {
        InitializeComponent();
        // The native window handle exists only from SourceInitialized onward, so the title-bar
        // theme and the system-menu Close state are applied here rather than directly in the
        // constructor.
        SourceInitialized += (_, _) =>
        {
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
            UpdateSystemCloseButtonState();
        };
        Loaded += BulkCreateFromCsvWindow_Loaded;
        Unloaded += BulkCreateFromCsvWindow_Unloaded;
        Closing += BulkCreateFromCsvWindow_Closing;
        // Binding the collections once here means later Add, Remove and Clear calls refresh the
        // three lists without reassigning ItemsSource.
        ReadyRowsItemsControl.ItemsSource = _createdRows;
        FailedRowsItemsControl.ItemsSource = _failedRows;
        InvalidRowsItemsControl.ItemsSource = _invalidRows;
        // Starts the window in the empty-preview state with the Create button disabled.
        ResetPreviewState();
    }

    private void BulkCreateFromCsvWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribing on Loaded and removing on Unloaded keeps the static event from holding this
        // window alive after it goes away.
        AppServiceFactory.DirectoryServicesReinitialized += AppServiceFactory_DirectoryServicesReinitialized;
        // Loaded can fire more than once, so any previous scroll controller is disposed before a
        // new one is attached.
        _bodyScrollController?.Dispose();
        _bodyScrollController = AttachSmoothScroll(ModalBodyScrollViewer);
        UpdateProvisioningGateState();
        UpdateSystemCloseButtonState();
    }

    private void BulkCreateFromCsvWindow_Unloaded(object sender, RoutedEventArgs e)
    {
        AppServiceFactory.DirectoryServicesReinitialized -= AppServiceFactory_DirectoryServicesReinitialized;
        _bodyScrollController?.Dispose();
        _bodyScrollController = null;
    }

    private void BulkCreateFromCsvWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isExecuting)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// The event can be raised from a non-UI thread. The handler updates controls directly only
    /// when it is already on the dispatcher thread, and otherwise queues the update without waiting
    /// for it.
    /// </summary>
    private void AppServiceFactory_DirectoryServicesReinitialized()
    {
        if (Dispatcher.CheckAccess())
        {
            UpdateProvisioningGateState();
            return;
        }

        _ = Dispatcher.InvokeAsync(UpdateProvisioningGateState);
    }

    private static SmoothScrollController? AttachSmoothScroll(ScrollViewer? scrollViewer) => scrollViewer is null ? null : new SmoothScrollController(scrollViewer);

    /// <summary>
    /// Ignored during a run. After a file is chosen, its name and full path are shown before
    /// parsing, so they stay visible even if parsing then reports a file error.
    /// </summary>
    private async void ChooseCsvFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isExecuting)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        SelectedFileNameText.Text = Path.GetFileName(dialog.FileName);
        SelectedFilePathText.Text = dialog.FileName;
        await ParseAndPreviewAsync(dialog.FileName);
    }

    /// <summary>
    /// Rebuilds the whole preview from one file. Earlier results are cleared first, and any read,
    /// parse or template error ends in ShowFileError, which resets again so no partial preview is
    /// left. A data row's RowNumber counts the header as record 1, and a quoted field holding a
    /// newline keeps its record on one RowNumber even though it spans two physical lines.
    /// </summary>
    private async Task ParseAndPreviewAsync(string filePath)
    {
        ResetPreviewState();

        try
        {
            var csvText = await File.ReadAllTextAsync(filePath);
            // A whitespace-only file and a file that parses to no records both get the same
            // empty-file message.
            if (string.IsNullOrWhiteSpace(csvText))
            {
                ShowFileError("The selected CSV file is empty.");
                return;
            }

            var parsedLines = ParseCsvLines(csvText);
            if (parsedLines.Count == 0)
            {
                ShowFileError("The selected CSV file is empty.");
                return;
            }

            // The header is record zero. A mismatch stops before any template lookup, so nothing
            // is previewed.
            if (!HeadersMatch(parsedLines[0]))
            {
                ShowFileError("The CSV header is invalid. Use the exact required header order shown in this window.");
                return;
            }

            var templates = await _templateService.GetTemplatesAsync();
            // Read once per file and passed to every row, so a change to the suffix setting takes
            // effect only on the next parse.
            var defaultUpnSuffix = LocalAppSettings.GetDefaultUpnSuffix().Trim();
            var previewRows = new List<PreviewRow>();
            for (var index = 1; index < parsedLines.Count; index++)
            {
                var fields = parsedLines[index];
                // Blank records, such as a lone empty line that parses to one empty field, are
                // dropped without being counted anywhere.
                if (fields.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                // A wrong column count goes straight into the invalid list with placeholder
                // values. Such rows skip MapRow, which indexes eight positions, and take no part
                // in the duplicate checks below.
                if (fields.Count != ExpectedHeaders.Length)
                {
                    _invalidRows.Add(new PreviewRow
                    {
                        RowNumber = index + 1,
                        DisplayName = "(invalid row)",
                        Username = "-",
                        ResolvedUpn = "-",
                        TemplateDisplay = "-",
                        EffectiveOu = "-",
                        Status = "Fail",
                        Message = $"Expected {ExpectedHeaders.Length} columns but found {fields.Count}.",
                        IsReady = false
                    });
                    continue;
                }

                var row = MapRow(fields);
                var preview = BuildPreviewRow(row, index + 1, templates, defaultUpnSuffix);
                previewRows.Add(preview);
            }

            // Duplicate checks must run after all rows are built and before the split below. A row
            // that passed its own checks can still turn to Fail here, and it must then land in the
            // invalid list.
            ApplyCsvCollisionValidation(previewRows);

            foreach (var row in previewRows)
            {
                if (row.IsReady)
                {
                    _createdRows.Add(row);
                }
                else
                {
                    _invalidRows.Add(row);
                }
            }

            UpdatePreviewState();
        }
        catch (Exception ex)
        {
            ShowFileError($"The CSV file could not be parsed. {ex.Message}");
        }
    }

    /// <summary>
    /// Creates every row still marked ready and Pass, one at a time in preview order, awaiting each
    /// call before starting the next. Each processed row is removed from the passed list and either
    /// re-added at its end with Status Created or moved to the failed list with Status Failed.
    /// Either way IsReady becomes false, so a second click finds nothing left to run among those
    /// rows.
    /// </summary>
    private async void CreateValidUsersButton_Click(object sender, RoutedEventArgs e)
    {
        // The LDAPS check comes first so the user gets an explanation dialog even when there is
        // nothing to create.
        if (!AppServiceFactory.HasLdapsWriteAccess)
        {
            ShowProvisioningUnavailableMessage();
            return;
        }

        if (_isExecuting || _createdRows.Count == 0)
        {
            return;
        }

        // Taking a snapshot with ToList lets the loop remove and re-add rows in _createdRows
        // without disturbing its own enumeration.
        var executionRows = _createdRows
            .Where(row => row.IsReady && string.Equals(row.Status, "Pass", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (executionRows.Count == 0)
        {
            return;
        }

        // Both flags are set before the UI update so that SetExecutionUiState computes the locked
        // state and the Closing handler starts refusing to close.
        _isExecuting = true;
        _hasExecutionStarted = true;
        SetExecutionUiState(isExecuting: true);

        try
        {
            ExecutionProgressBar.Maximum = executionRows.Count;
            ExecutionProgressBar.Value = 0;

            for (var itemIndex = 0; itemIndex < executionRows.Count; itemIndex++)
            {
                var row = executionRows[itemIndex];
                ExecutionProgressText.Text = $"Creating user {itemIndex + 1} of {executionRows.Count}: {row.DisplayName}";

                var createRequest = BuildCreateUserRequest(row);
                var result = await AppServiceFactory.UserProvisioningService.CreateUserAsync(createRequest);
                _createdRows.Remove(row);

                if (result.IsSuccess)
                {
                    row.Status = "Created";
                    // An empty or whitespace service message falls back to a fixed text, so the
                    // row always shows some message.
                    row.Message = string.IsNullOrWhiteSpace(result.Message)
                        ? "User created successfully."
                        : result.Message!;
                    row.IsReady = false;
                    _createdRows.Add(row);
                }
                else
                {
                    row.Status = "Failed";
                    row.Message = string.IsNullOrWhiteSpace(result.Message)
                        ? "The create operation failed."
                        : result.Message!;
                    row.IsReady = false;
                    _failedRows.Add(row);
                }

                ExecutionProgressBar.Value = itemIndex + 1;
                // Counters and card visibility are refreshed after every row, so the lists update
                // visibly as the run progresses.
                UpdatePreviewState();
            }

            // With one row created, one failed and two invalid, this reads Created 1, failed 1,
            // skipped 2. The created figure is the passed list's size, which at this point holds
            // the created rows.
            ExecutionProgressText.Text = $"Bulk create complete. Created {_createdRows.Count}, failed {_failedRows.Count}, skipped {_invalidRows.Count}.";
        }
        finally
        {
            // Runs even if a create call throws, so the window is never left locked.
            _isExecuting = false;
            SetExecutionUiState(isExecuting: false);
        }
    }

    /// <summary>
    /// Expects exactly eight fields, which the caller has already checked. Every value except
    /// Password is trimmed, so leading or trailing spaces in a password are passed on unchanged.
    /// </summary>
    private static CsvRowData MapRow(IReadOnlyList<string> row) => new()
    {
        FirstName = row[0].Trim(),
        LastName = row[1].Trim(),
        Username = row[2].Trim(),
        Upn = row[3].Trim(),
        Password = row[4],
        Email = row[5].Trim(),
        OuDistinguishedName = row[6].Trim(),
        TemplateId = row[7].Trim()
    };

    /// <summary>
    /// Collects every problem with one record instead of stopping at the first, so a row with a
    /// blank Username and an unknown template reports both. Besides validating, it resolves the
    /// UPN, OU, display name and email that the preview shows and BuildCreateUserRequest later
    /// reuses, and it lists what the resolved template will contribute. SetValidationIssues at the
    /// end derives IsReady, Status and Message from the collected list.
    /// </summary>
    private static PreviewRow BuildPreviewRow(
        CsvRowData row,
        int rowNumber,
        IReadOnlyList<UserTemplate> templates,
        string defaultUpnSuffix)
    {
        var issues = new List<string>();

        if (string.IsNullOrWhiteSpace(row.FirstName))
        {
            issues.Add("FirstName is required.");
        }

        if (string.IsNullOrWhiteSpace(row.LastName))
        {
            issues.Add("LastName is required.");
        }

        if (string.IsNullOrWhiteSpace(row.Username))
        {
            issues.Add("Username is required.");
        }

        if (string.IsNullOrWhiteSpace(row.Upn))
        {
            issues.Add("UPN is required.");
        }

        if (string.IsNullOrWhiteSpace(row.Password))
        {
            issues.Add("Password is required.");
        }

        if (string.IsNullOrWhiteSpace(row.TemplateId))
        {
            issues.Add("TemplateId is required.");
        }

        // The lookup runs even for a blank TemplateId. Only a non-blank id that finds nothing
        // counts as an extra issue, since the blank case is already reported above.
        var template = LocalTemplateService.FindTemplateByIdOrName(templates, row.TemplateId, null);
        if (!string.IsNullOrWhiteSpace(row.TemplateId) && template is null)
        {
            issues.Add("TemplateId did not resolve to an existing ADUserPro template.");
        }

        var identityIssue = IdentityFieldValidation.ValidateUsernameAndUpn(row.Username, row.Upn);
        if (!string.IsNullOrWhiteSpace(identityIssue))
        {
            issues.Add(identityIssue);
        }

        string resolvedUpn;
        if (string.IsNullOrWhiteSpace(row.Upn))
        {
            resolvedUpn = "-";
        }
        else if (row.Upn.Contains('@'))
        {
            resolvedUpn = row.Upn;
        }
        else if (!string.IsNullOrWhiteSpace(defaultUpnSuffix))
        {
            resolvedUpn = $"{row.Upn}@{defaultUpnSuffix}";
        }
        else
        {
            resolvedUpn = row.Upn;
            issues.Add("UPN does not contain '@' and no default UPN suffix is configured.");
        }

        // A row OU always wins. Only when it is blank is the template's OU used, trimmed; with no
        // template or no template OU, the result is empty and the row fails.
        var effectiveOu = string.IsNullOrWhiteSpace(row.OuDistinguishedName)
            ? template?.OuDistinguishedName?.Trim() ?? string.Empty
            : row.OuDistinguishedName;

        if (string.IsNullOrWhiteSpace(effectiveOu))
        {
            issues.Add("The row could not resolve an effective OU.");
        }

        // Trimming handles a single blank name part, so "Ann" and "" give "Ann" rather than "Ann
        // ".
        var displayName = $"{row.FirstName} {row.LastName}".Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "(missing name)";
        }

        var email = string.IsNullOrWhiteSpace(row.Email) ? null : row.Email.Trim();

        // These lines only describe the template for the preview; the values actually sent are
        // read from the template again in BuildCreateUserRequest.
        var inheritedDetails = new List<string>();
        if (template is not null)
        {
            // PasswordNeverExpires is compared with true, so a null value is shown as No, matching
            // the false default used when building the request.
            inheritedDetails.Add($"Template account settings: MustChangePasswordAtNextLogon={(template.MustChangePasswordAtNextLogon ? "Yes" : "No")}, UserCannotChangePassword={(template.UserCannotChangePassword ? "Yes" : "No")}, PasswordNeverExpires={(template.PasswordNeverExpires == true ? "Yes" : "No")}");
            inheritedDetails.Add($"Template groups: {template.Groups.Count}");
            inheritedDetails.Add($"Template custom attributes: {template.CustomAttributes.Count}");
            inheritedDetails.Add($"Template default OU: {(string.IsNullOrWhiteSpace(template.OuDistinguishedName) ? "None" : template.OuDistinguishedName)}");
        }
        else
        {
            inheritedDetails.Add("Template inheritance unavailable because the template did not resolve.");
        }

        if (!string.IsNullOrWhiteSpace(row.OuDistinguishedName))
        {
            inheritedDetails.Add("Row OU override provided and will override the template/default OU.");
        }

        // Blank Username, UPN, template and OU are displayed as "-". The duplicate checks and
        // BuildCreateUserRequest treat that dash as a placeholder, not a value.
        var preview = new PreviewRow
        {
            RowNumber = rowNumber,
            SourceRow = row,
            ResolvedTemplate = template,
            ResolvedEmail = email,
            FirstName = row.FirstName,
            LastName = row.LastName,
            DisplayName = displayName,
            Username = string.IsNullOrWhiteSpace(row.Username) ? "-" : row.Username,
            ResolvedUpn = string.IsNullOrWhiteSpace(resolvedUpn) ? "-" : resolvedUpn,
            TemplateDisplay = template?.DisplayLabel ?? (string.IsNullOrWhiteSpace(row.TemplateId) ? "-" : row.TemplateId),
            EffectiveOu = string.IsNullOrWhiteSpace(effectiveOu) ? "-" : effectiveOu,
            InheritedDetails = inheritedDetails
        };

        preview.SetValidationIssues(issues);
        return preview;
    }

    /// <summary>
    /// Adds a duplicate issue to every row sharing a Username, and separately to every row sharing
    /// a resolved UPN. Values are compared trimmed and without regard to case, so "JDoe" and "jdoe
    /// " collide. Rows that already failed other checks still take part, so a valid row that
    /// repeats an invalid row's Username fails too. The "-" placeholder is excluded so that rows
    /// with blank values are not reported as duplicates of each other.
    /// </summary>
    private static void ApplyCsvCollisionValidation(IEnumerable<PreviewRow> rows)
    {
        var rowList = rows.ToList();

        var duplicateUsernames = rowList
            .Where(row => !string.IsNullOrWhiteSpace(row.Username) && row.Username != "-")
            .GroupBy(row => row.Username.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        // Each row gets one message per colliding key, and AppendValidationIssue also ignores a
        // message already present.
        foreach (var duplicateGroup in duplicateUsernames)
        {
            var message = $"Duplicate Username in CSV: {duplicateGroup.Key}";
            foreach (var row in duplicateGroup.Value)
            {
                row.AppendValidationIssue(message);
            }
        }

        // The resolved UPN is used, so "jdoe" plus the default suffix collides with an explicit
        // "jdoe@" followed by that same suffix.
        var duplicateUpns = rowList
            .Where(row => !string.IsNullOrWhiteSpace(row.ResolvedUpn) && row.ResolvedUpn != "-")
            .GroupBy(row => row.ResolvedUpn.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var duplicateGroup in duplicateUpns)
        {
            var message = $"Duplicate UPN in CSV: {duplicateGroup.Key}";
            foreach (var row in duplicateGroup.Value)
            {
                row.AppendValidationIssue(message);
            }
        }
    }

    /// <summary>
    /// Turns a passed preview row into the provisioning request, reading raw fields from SourceRow
    /// and resolved values from the preview. Without a template, the account flags default to
    /// must-change-password on and the other two off, with no groups and a new
    /// HomeFolderProvisioningOptions.
    /// </summary>
    private AdProvisioningTool.Core.Models.Provisioning.CreateUserRequest BuildCreateUserRequest(PreviewRow row)
    {
        var template = row.ResolvedTemplate;
        var rowData = row.SourceRow;
        // The dash OU placeholder becomes an empty string, template groups are put into a new list
        // with ToList, and HomeFolderProvisioning takes the template's Clone() result when one
        // exists.
        var request = new AdProvisioningTool.Core.Models.Provisioning.CreateUserRequest
        {
            SamAccountName = rowData.Username,
            UserPrincipalName = row.ResolvedUpn,
            DisplayName = row.DisplayName,
            GivenName = rowData.FirstName,
            Surname = rowData.LastName,
            Email = row.ResolvedEmail,
            OuDistinguishedName = row.EffectiveOu == "-" ? string.Empty : row.EffectiveOu,
            Password = rowData.Password,
            PasswordNeverExpires = template?.PasswordNeverExpires ?? false,
            UserCannotChangePassword = template?.UserCannotChangePassword ?? false,
            MustChangePasswordAtNextLogon = template?.MustChangePasswordAtNextLogon ?? true,
            MemberOfSamAccountNames = (template?.Groups ?? new ObservableCollection<string>()).ToList(),
            HomeFolderProvisioning = template?.HomeFolderProvisioning?.Clone() ?? new HomeFolderProvisioningOptions()
        };

        // Supplies the row's own values to TemplateSmartKeyResolver so that each template
        // attribute value can be resolved per user. The dash UPN placeholder is again passed as
        // empty.
        var smartContext = new TemplateSmartKeyResolver.Context(
            rowData.FirstName,
            rowData.LastName,
            row.DisplayName,
            rowData.Username,
            row.ResolvedUpn == "-" ? string.Empty : row.ResolvedUpn,
            row.ResolvedEmail);

        foreach (var attribute in template?.CustomAttributes ?? new ObservableCollection<TemplateAttribute>())
        {
            // Attributes with a missing LDAP name are skipped here, and those whose resolved value
            // is blank after trimming are skipped below; neither reaches AttributeBag.
            if (attribute is null || string.IsNullOrWhiteSpace(attribute.LdapName))
            {
                continue;
            }

            var resolvedValue = TemplateSmartKeyResolver.Resolve(attribute.Value, smartContext).Trim();
            if (string.IsNullOrWhiteSpace(resolvedValue))
            {
                continue;
            }

            // Keys are the trimmed LDAP name, so two template attributes that differ only by
            // surrounding spaces write to the same key, and the later one is assigned last.
            request.AttributeBag[attribute.LdapName.Trim()] = resolvedValue;

            // A homeDirectory attribute carrying its own HomeFolderProvisioning replaces the
            // template-level settings set in the initializer, but only when its resolved value was
            // not blank.
            if (string.Equals(attribute.LdapName?.Trim(), "homeDirectory", StringComparison.OrdinalIgnoreCase)
                && attribute.HomeFolderProvisioning is not null)
            {
                request.HomeFolderProvisioning = attribute.HomeFolderProvisioning.Clone();
            }
        }

        return request;
    }

    /// <summary>
    /// Returns the window to its pre-file state: it clears all three lists, the counters, the file
    /// error, the card visibility and the progress panel, and clears _hasExecutionStarted so the
    /// preview titles come back. It runs at construction, before each parse and inside
    /// ShowFileError.
    /// </summary>
    private void ResetPreviewState()
    {
        _hasExecutionStarted = false;
        _createdRows.Clear();
        _failedRows.Clear();
        _invalidRows.Clear();

        TotalRowsText.Text = "0";
        CreatedRowsText.Text = "0";
        FailedRowsText.Text = "0";
        InvalidRowsText.Text = "0";
        FileLevelErrorText.Text = string.Empty;
        FileLevelErrorText.Visibility = Visibility.Collapsed;
        ReadyToCreateCard.Visibility = Visibility.Collapsed;
        FailedRowsCard.Visibility = Visibility.Collapsed;
        InvalidRowsCard.Visibility = Visibility.Collapsed;
        PreviewPlaceholderCard.Visibility = Visibility.Visible;
        ReadySectionTitleText.Text = "Passed Rows";
        ReadySectionDescriptionText.Text = "Rows that passed preview validation.";
        InvalidSectionTitleText.Text = "Invalid / Skipped";
        InvalidSectionDescriptionText.Text = "Rows that need correction before execution.";
        ExecutionProgressPanel.Visibility = Visibility.Collapsed;
        ExecutionProgressText.Text = "Creating users...";
        ExecutionProgressBar.Minimum = 0;
        ExecutionProgressBar.Maximum = 1;
        ExecutionProgressBar.Value = 0;
        // Disabled until UpdatePreviewState finds at least one passed row.
        CreateValidUsersButton.IsEnabled = false;
        CreateValidUsersButton.Visibility = Visibility.Visible;
        UpdateProvisioningGateState();
    }

    /// <summary>
    /// Recomputes all counters, card visibility, section titles and the Create button from the
    /// three lists and the two flags. It is called after parsing and after every processed row.
    /// </summary>
    private void UpdatePreviewState()
    {
        var totalRows = _createdRows.Count + _failedRows.Count + _invalidRows.Count;
        // Counted by Status, so before a run this is 0 even though the passed list is full of Pass
        // rows.
        var createdCount = _createdRows.Count(row => string.Equals(row.Status, "Created", StringComparison.OrdinalIgnoreCase));
        var failedCount = _failedRows.Count;

        TotalRowsText.Text = totalRows.ToString();
        CreatedRowsText.Text = createdCount.ToString();
        FailedRowsText.Text = failedCount.ToString();
        InvalidRowsText.Text = _invalidRows.Count.ToString();

        var passCount = _createdRows.Count(row => string.Equals(row.Status, "Pass", StringComparison.OrdinalIgnoreCase));
        var hasPreviewRows = totalRows > 0;
        ReadyToCreateCard.Visibility = _createdRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FailedRowsCard.Visibility = _failedRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        InvalidRowsCard.Visibility = _invalidRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PreviewPlaceholderCard.Visibility = hasPreviewRows ? Visibility.Collapsed : Visibility.Visible;

        if (_hasExecutionStarted)
        {
            ReadySectionTitleText.Text = "Created Successfully";
            ReadySectionDescriptionText.Text = "Rows that were created successfully during execution.";
            InvalidSectionTitleText.Text = "Invalid / Skipped";
            InvalidSectionDescriptionText.Text = "Rows that remained invalid and were skipped.";
        }
        else
        {
            ReadySectionTitleText.Text = "Passed Rows";
            ReadySectionDescriptionText.Text = "Rows that passed preview validation.";
            InvalidSectionTitleText.Text = "Invalid / Skipped";
            InvalidSectionDescriptionText.Text = "Rows that need correction before execution.";
        }
        // The button needs an idle window, at least one Pass row and LDAPS write access. After a
        // run with no Pass rows left, it is hidden rather than just disabled.
        CreateValidUsersButton.IsEnabled = !_isExecuting && passCount > 0 && AppServiceFactory.HasLdapsWriteAccess;
        CreateValidUsersButton.Visibility = _hasExecutionStarted && passCount == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        UpdateProvisioningGateState();
    }

    /// <summary>
    /// Locks or unlocks every input that could start another action or close the window. The Create
    /// button is recomputed from the current rows rather than restored, so after a run it stays
    /// disabled when no Pass rows remain.
    /// </summary>
    private void SetExecutionUiState(bool isExecuting)
    {
        DownloadSampleCsvButton.IsEnabled = !isExecuting;
        ChooseCsvFileButton.IsEnabled = !isExecuting;
        InstructionsExpander.IsEnabled = !isExecuting;
        PreviewDetailsExpander.IsEnabled = !isExecuting;
        CloseButton.IsEnabled = !isExecuting;
        CreateValidUsersButton.IsEnabled = !isExecuting && AppServiceFactory.HasLdapsWriteAccess && _createdRows.Any(row => string.Equals(row.Status, "Pass", StringComparison.OrdinalIgnoreCase));
        // The progress panel stays visible after the run so the completion summary remains
        // readable.
        ExecutionProgressPanel.Visibility = isExecuting || _hasExecutionStarted ? Visibility.Visible : Visibility.Collapsed;
        UpdateProvisioningGateState();
        UpdateSystemCloseButtonState();
    }

    private void ShowFileError(string message)
    {
        // Resetting first clears any rows added before the error, so a file that fails partway
        // shows no preview at all.
        ResetPreviewState();
        FileLevelErrorText.Text = message;
        FileLevelErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the tooltip is set here; the Create button's enabled state is decided in
    /// UpdatePreviewState and SetExecutionUiState.
    /// </summary>
    private void UpdateProvisioningGateState()
    {
        var enabled = AppServiceFactory.HasLdapsWriteAccess;
        CreateValidUsersButton.ToolTip = enabled
            ? "Create all currently valid rows."
            : "Connected via LDAP (non-secure). User creation requires LDAPS.";
    }

    private void ShowProvisioningUnavailableMessage()
    {
        var dialog = new AppMessageWindow("LDAPS Required", "LDAPS Required", "Connected via LDAP (non-secure). User creation requires LDAPS.", "OK")
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Requires exactly eight fields matching ExpectedHeaders position by position. Each header is
    /// trimmed, but the comparison is case-sensitive, so "username" in place of "Username" fails.
    /// </summary>
    private static bool HeadersMatch(IReadOnlyList<string> header)
    {
        if (header.Count != ExpectedHeaders.Length)
        {
            return false;
        }

        for (var index = 0; index < ExpectedHeaders.Length; index++)
        {
            if (!string.Equals(header[index].Trim(), ExpectedHeaders[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Splits text into records of fields in a single pass, with inQuotes as the only state. Inside
    /// quotes, commas, CR and LF are kept as data, and a doubled quote yields one literal quote.
    /// Outside quotes, a comma ends a field, LF ends a record, CR is dropped, and any quote opens a
    /// quoted section, even mid-field. For example, a,"x,y" followed by a newline gives one record
    /// of "a" and "x,y".
    /// </summary>
    private static List<List<string>> ParseCsvLines(string text)
    {
        var lines = new List<List<string>>();
        var currentLine = new List<string>();
        var currentField = new StringBuilder();
        var inQuotes = false;

        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Looking one character ahead tells an escaped quote from the closing quote;
                    // the extra index++ consumes the second quote.
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        currentField.Append('"');
                        index++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    currentField.Append(ch);
                }

                continue;
            }

            switch (ch)
            {
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    currentLine.Add(currentField.ToString());
                    currentField.Clear();
                    break;
                case '\r':
                    break;
                case '\n':
                    currentLine.Add(currentField.ToString());
                    currentField.Clear();
                    lines.Add(currentLine);
                    currentLine = new List<string>();
                    break;
                default:
                    currentField.Append(ch);
                    break;
            }
        }

        // An unterminated quote throws, and ParseAndPreviewAsync reports the exception text as a
        // file error.
        if (inQuotes)
        {
            throw new InvalidDataException("The CSV contains an unterminated quoted value.");
        }

        // Keeps a final record that lacks a trailing newline; text ending in a newline adds no
        // empty record here. A trailing comma on that last line still yields an empty last field,
        // as in the loop.
        if (currentField.Length > 0 || currentLine.Count > 0)
        {
            currentLine.Add(currentField.ToString());
            lines.Add(currentLine);
        }

        return lines;
    }

    /// <summary>
    /// Writes only the header line, as UTF-8, passing the header names through
    /// CsvValueSanitizer.JoinRow. Nothing is written if the save dialog is cancelled or a run is in
    /// progress.
    /// </summary>
    private void DownloadSampleCsvButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isExecuting)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = "ADUserPro-Bulk-Create-Template.csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var csvContent = new StringBuilder();
        csvContent.AppendLine(CsvValueSanitizer.JoinRow(SampleCsvHeader.Split(',')));

        File.WriteAllText(dialog.FileName, csvContent.ToString(), Encoding.UTF8);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isExecuting)
        {
            return;
        }

        // DialogResult is set to false before closing, so a caller that showed this window with
        // ShowDialog gets false back.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Greys out the system-menu Close item while a run is active and enables it otherwise. Before
    /// the native handle exists there is nothing to change, which is why it is called again from
    /// the SourceInitialized handler. Alt+F4 and other close requests are still stopped by the
    /// Closing handler.
    /// </summary>
    private void UpdateSystemCloseButtonState()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var menu = GetSystemMenu(hwnd, false);
        if (menu == IntPtr.Zero)
        {
            return;
        }

        EnableMenuItem(menu, ScClose, MfByCommand | (_isExecuting ? MfGrayed : MfEnabled));
    }

    /// <summary>
    /// Bindable view model for one previewed record. Fields fixed at parse time are init-only,
    /// while Status, Message, IsReady and InheritedDetails raise PropertyChanged so the bound lists
    /// refresh when validation or a run changes a row.
    /// </summary>
    public sealed class PreviewRow : INotifyPropertyChanged
    {
        private bool _isReady;
        private string _status = "";
        private string _message = "";
        private IReadOnlyList<string> _inheritedDetails = Array.Empty<string>();
        private readonly List<string> _validationIssues = new();

        /// <summary>
        /// Kept with the row so BuildCreateUserRequest reuses the same template and raw values seen
        /// in the preview instead of looking them up again.
        /// </summary>
        internal UserTemplate? ResolvedTemplate { get; init; }

        internal string? ResolvedEmail { get; init; }

        internal CsvRowData SourceRow { get; init; } = new();

        public int RowNumber { get; init; }

        public string RowLabel => $"Row {RowNumber}";

        public string Email => !string.IsNullOrWhiteSpace(ResolvedEmail) ? ResolvedEmail : "-";

        public string FirstName { get; init; } = "";

        public string LastName { get; init; } = "";

        public string DisplayName { get; init; } = "";

        public string Username { get; init; } = "";

        public string ResolvedUpn { get; init; } = "";

        public string TemplateDisplay { get; init; } = "";

        public string EffectiveOu { get; init; } = "";

        public string Status
        {
            get => _status;
            set => SetField(ref _status, value);
        }

        public string Message
        {
            get => _message;
            set => SetField(ref _message, value);
        }

        public bool IsReady
        {
            get => _isReady;
            set => SetField(ref _isReady, value);
        }

        public IReadOnlyList<string> InheritedDetails
        {
            get => _inheritedDetails;
            set => SetField(ref _inheritedDetails, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Replaces the whole issue list, dropping blank entries, and recomputes the derived state;
        /// an empty list makes the row Pass.
        /// </summary>
        internal void SetValidationIssues(IEnumerable<string> issues)
        {
            _validationIssues.Clear();
            _validationIssues.AddRange(issues.Where(issue => !string.IsNullOrWhiteSpace(issue)));
            ApplyValidationState();
        }

        /// <summary>
        /// Blank issues and ones already present, compared without regard to case, are ignored, so
        /// repeated duplicate checks do not stack the same message.
        /// </summary>
        internal void AppendValidationIssue(string issue)
        {
            if (string.IsNullOrWhiteSpace(issue))
            {
                return;
            }

            if (_validationIssues.Contains(issue, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            _validationIssues.Add(issue);
            ApplyValidationState();
        }

        /// <summary>
        /// Sets IsReady, Status and Message together from the issue count, joining all issues with
        /// spaces into one Message.
        /// </summary>
        private void ApplyValidationState()
        {
            IsReady = _validationIssues.Count == 0;
            Status = _validationIssues.Count == 0 ? "Pass" : "Fail";
            Message = _validationIssues.Count == 0
                ? "This row resolved successfully and is ready for execution."
                : string.Join(" ", _validationIssues);
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs by default equality, so
        /// setting the same Status twice notifies once.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Holds one record's mapped fields as MapRow produced them, trimmed except for Password.
    /// </summary>
    internal sealed class CsvRowData
    {
        public string FirstName { get; init; } = string.Empty;

        public string LastName { get; init; } = string.Empty;

        public string Username { get; init; } = string.Empty;

        public string Upn { get; init; } = string.Empty;

        public string Password { get; init; } = string.Empty;

        public string Email { get; init; } = string.Empty;

        public string OuDistinguishedName { get; init; } = string.Empty;

        public string TemplateId { get; init; } = string.Empty;
    }
}
