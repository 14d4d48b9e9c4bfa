/*
 * Defines mutable profile classes: a full user profile, its PC and sim-rig hardware parts, linked
 * external accounts, and an update request. Strings start empty, lists start empty, and nested
 * hardware objects are created at construction, so a freshly built instance has no null strings,
 * lists or hardware objects. The update request repeats only the editable fields. It has no Id,
 * Email, JoinedAt, IsProfileComplete, LinkedAccounts, HasPassword or EmailConfirmed, so a request
 * cannot carry those values.
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.DTOs;

public class UserProfileDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// BirthDate is nullable. JoinedAt is not, so an unset JoinedAt reads as DateTime.MinValue.
    /// </summary>
    public DateTime? BirthDate { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }

    /// <summary>
    /// This is a plain settable flag, and nothing in these classes computes it from the other
    /// fields.
    /// </summary>
    public bool IsProfileComplete { get; set; }

    /// <summary>
    /// Both hardware objects are created with the profile, so code can set PcHardware.Cpu on a new
    /// instance without a null check.
    /// </summary>
    public PcHardwareDto PcHardware { get; set; } = new();
    public SimRigHardwareDto SimRigHardware { get; set; } = new();

    public List<string> FavoriteGames { get; set; } = [];
    public List<LinkedAccountDto> LinkedAccounts { get; set; } = [];
    public bool HasPassword { get; set; }
    public bool EmailConfirmed { get; set; }
}

public class PcHardwareDto
{
    public string Cpu { get; set; } = string.Empty;
    public string Gpu { get; set; } = string.Empty;
    public string Ram { get; set; } = string.Empty;
    public string DisplaySetup { get; set; } = string.Empty;
    /// <summary>
    /// These flags sit beside the SingleMonitor, TripleMonitor and VrHeadset strings below. Nothing
    /// here keeps a flag and its string in agreement.
    /// </summary>
    public bool HasSingleMonitor { get; set; }
    public bool HasTripleMonitor { get; set; }
    public bool HasVrHeadset { get; set; }
    public string Motherboard { get; set; } = string.Empty;
    public List<string> Disks { get; set; } = [];
    public string Cabinet { get; set; } = string.Empty;
    public string PowerSupply { get; set; } = string.Empty;
    public string SingleMonitor { get; set; } = string.Empty;
    public string TripleMonitor { get; set; } = string.Empty;
    public string VrHeadset { get; set; } = string.Empty;
}

public class SimRigHardwareDto
{
    public string Wheelbase { get; set; } = string.Empty;
    public string WheelRim { get; set; } = string.Empty;
    public string Pedals { get; set; } = string.Empty;
    /// <summary>
    /// As with the monitor flags, these booleans are independent of the ShifterH, ShifterSeq and
    /// Handbrake strings.
    /// </summary>
    public bool HasShifterH { get; set; }
    public bool HasShifterSeq { get; set; }
    public bool HasHandbrake { get; set; }
    public string Cockpit { get; set; } = string.Empty;
    public string ShifterHandbrake { get; set; } = string.Empty;
    public string ShifterH { get; set; } = string.Empty;
    public string ShifterSeq { get; set; } = string.Empty;
    public string Handbrake { get; set; } = string.Empty;
}

public class LinkedAccountDto
{
    public string Provider { get; set; } = string.Empty;
    public string ExternalUserId { get; set; } = string.Empty;
    public string ExternalUsername { get; set; } = string.Empty;
    /// <summary>
    /// LinkedAt is non-nullable, so an account built without it reports DateTime.MinValue.
    /// </summary>
    public DateTime LinkedAt { get; set; }
}

public class UpdateProfileRequestDto
{
    public string Nickname { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime? BirthDate { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;

    public PcHardwareDto PcHardware { get; set; } = new();
    public SimRigHardwareDto SimRigHardware { get; set; } = new();
    public List<string> FavoriteGames { get; set; } = [];
}
