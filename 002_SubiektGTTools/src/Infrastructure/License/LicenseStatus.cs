/*
 * Possible outcomes of a license check; Error is the default value, 0.
 */
namespace SubiektGTTools.Infrastructure.License;

public enum LicenseStatus { Error, Expired, Active, Trial }
