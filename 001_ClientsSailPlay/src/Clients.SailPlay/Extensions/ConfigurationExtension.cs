/*
 * Checks that a config can be used to log in. Server must be an absolute http or https URI, and
 * id, key and pin code must each be non-blank and not exactly "0"; " 0" still passes. A null
 * config throws.
 */
using System;
using Clients.SailPlay.Models;

namespace Clients.SailPlay.Extensions;

public static class ConfigurationExtension
{
    public static bool IsValid(this SailPlayConfig config)
        => !string.IsNullOrWhiteSpace(config.Server) &&
           Uri.TryCreate(config.Server, UriKind.Absolute, out var uri) &&
           (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
           !string.IsNullOrWhiteSpace(config.StoreDepartmentId) && !config.StoreDepartmentId.Equals("0") &&
           !string.IsNullOrWhiteSpace(config.StoreDepartmentKey) && !config.StoreDepartmentKey.Equals("0") &&
           !string.IsNullOrWhiteSpace(config.PinCode) && !config.PinCode.Equals("0");
}
