/*
 * Immutable record of a license's enabled flag, optional expiry date, seat count and plan.
 */
using System;

internal record LicenseEntitlement(bool IsEnabled, DateOnly? ExpiresOn, int? SeatCount, string? Plan);
