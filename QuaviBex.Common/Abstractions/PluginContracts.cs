/*
 * Declares the contracts the loader and its plugins share. A plugin's runtime context points to
 * the host. The host exposes the product layout and the license, and repeats the license's plugin
 * and feature checks. The license exposes its state, its terms and its own access checks.
 * QuaviBexRuntime keeps these contexts per assembly, and LicenseContextSnapshot implements the
 * license side.
 */
using System;

namespace QuaviBex.Abstractions
{
    /// <summary>
    /// Контекст плагина, который загрузчик регистрирует для его сборки.
    /// </summary>
    public interface IPluginRuntimeContext
    {
        string PluginId { get; }
        string PluginDirectory { get; }
        DateTimeOffset StartedAtUtc { get; }
        IQuaviBexHost Host { get; }
    }

    /// <summary>
    /// Хост загрузчика: раскладка продукта и лицензия.
    /// </summary>
    public interface IQuaviBexHost
    {
        string RootDir { get; }
        int RevitYear { get; }
        string Channel { get; }
        ILicenseContext License { get; }
        bool HasPluginAccess(string pluginId);
        bool HasFeature(string featureId);
    }

    /// <summary>
    /// Результат проверки лицензии.
    /// </summary>
    public interface ILicenseContext
    {
        LicenseState State { get; }
        string Message { get; }
        /// <summary>
        /// In LicenseContextSnapshot this is true only for Valid and Grace.
        /// </summary>
        bool IsValid { get; }
        string LicenseId { get; }
        string CustomerName { get; }
        string Plan { get; }
        DateTimeOffset? ExpiresAtUtc { get; }
        DateTimeOffset? GraceUntilUtc { get; }
        int? MaxDevices { get; }
        System.Collections.Generic.IReadOnlyList<string> Plugins { get; }
        bool HasPluginAccess(string pluginId);
        bool HasFeature(string featureId);
    }

    /// <summary>
    /// LicenseValidation.Evaluate yields eight of these states: Missing, DeviceMismatch,
    /// RevitYearMismatch, DeviceLimitExceeded, TrialExpired, Expired, Grace and Valid.
    /// </summary>
    public enum LicenseState
    {
        Missing,
        InvalidSignature,
        TrialExpired,
        DeviceMismatch,
        SessionExpired,
        InvalidSession,
        ServiceRejected,
        Valid,
        Grace,
        Expired,
        RevitYearMismatch,
        DeviceLimitExceeded
    }
}
