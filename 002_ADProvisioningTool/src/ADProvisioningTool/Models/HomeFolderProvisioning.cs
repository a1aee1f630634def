namespace ADProvisioningTool.Models;
