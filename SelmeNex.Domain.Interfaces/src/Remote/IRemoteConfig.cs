/*
 * Settings for remote pairing: the pairing flag and date, the primary and secondary remote URLs,
 * and the startup locations.
 */
using System;

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IRemoteConfig
    {
        bool IsParied { get; set; }

        string RemoteUrl { get; set; }
        string SecondaryRemoteUrl { get; set; }
        DateTime? LastPairedDate { get; set; }
        string PreparedWith { get; set; }

        string StartUrl { get; set; }
        string StartupPath { get; set; }
    }
}
