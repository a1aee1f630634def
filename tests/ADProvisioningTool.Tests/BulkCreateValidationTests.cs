/*
 * Checks the static validation and CSV helpers used for bulk creation. No data folder or directory
 * is needed, so the class does not derive from ProgramTest. Each assertion pins one rule's exact
 * message, or null when the input passes.
 */
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class BulkCreateValidationTests
{
    [Fact]
    public void UsernameAndUpnFollowTheDirectoryRules()
    {
        Assert.Null(IdentityFieldValidation.ValidateUsernameAndUpn("jdoe", "jdoe@corp.test"));
        // A blank username returns null, and a UPN with no '@' also passes. The both-sides check
        // applies only when an '@' is present, as the "jdoe@" case shows.
        Assert.Null(IdentityFieldValidation.ValidateUsernameAndUpn("", "jdoe"));
        Assert.Equal("Username must be 20 characters or fewer.", IdentityFieldValidation.ValidateUsernameAndUpn(new string('a', 21), "jdoe"));
        Assert.StartsWith("Username must not contain", IdentityFieldValidation.ValidateUsernameAndUpn("j*doe", "jdoe"));
        // A value made only of periods and spaces gets its own message, which is checked before
        // the trailing-period rule.
        Assert.Equal("Username must not consist only of periods or spaces.", IdentityFieldValidation.ValidateUsernameAndUpn(". .", "jdoe"));
        Assert.Equal("Username must not end with a period.", IdentityFieldValidation.ValidateUsernameAndUpn("jdoe.", "jdoe"));
        Assert.Equal("UPN must not contain spaces.", IdentityFieldValidation.ValidateUsernameAndUpn("jdoe", "j doe@corp.test"));
        Assert.Equal("UPN must contain at most one '@'.", IdentityFieldValidation.ValidateUsernameAndUpn("jdoe", "jdoe@corp@test"));
        Assert.Equal("UPN must have text on both sides of the '@'.", IdentityFieldValidation.ValidateUsernameAndUpn("jdoe", "jdoe@"));
    }

    [Fact]
    public void SelectedOptionalFieldsMatchTheirKeysIgnoringCase()
    {
        // Keys are trimmed and matched ignoring case, and unknown keys are dropped. The expected
        // order differs from the input order.
        Assert.Equal(["email", "employee-id"], UserCreationOptionalFieldRegistry.GetSelectedFields([" EMPLOYEE-ID", "Email", "nope"]).Select(field => field.Key));
    }

    [Fact]
    public void SampleHeaderRowIsWrittenAsPlainColumns()
    {
        Assert.Equal(
            "FirstName,LastName,Username,UPN,Password,Email,OuDistinguishedName,TemplateId",
            CsvValueSanitizer.JoinRow("FirstName,LastName,Username,UPN,Password,Email,OuDistinguishedName,TemplateId".Split(',')));
        // A value containing a comma is quoted. "+1" gets a leading apostrophe. Embedded quotes
        // are doubled, and the whole field is quoted.
        Assert.Equal("\"a,b\",'+1,\"say \"\"hi\"\"\"", CsvValueSanitizer.JoinRow("a,b", "+1", "say \"hi\""));
    }
}
