namespace Dalrotix.Management.Abstractions.Cloud.Instance;

// Enums of a cloud instance as the management API's orders, licences and updates carry them; only the
// members the requests name are given.

public enum CloudLicenseType
{
    TrialLicenseMonthly,
}

public enum CloudInstanceSize
{
    Standard,
}

public enum DataCenter
{
}

public enum IpAddressType
{
}
