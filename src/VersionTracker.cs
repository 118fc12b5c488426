using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

/// <summary>
/// Provides some simple, relatively robust, version tracking and update functionality
/// </summary>
public static class VersionTracker
{
    /// <summary>
    /// A simple Version tracker struct with actual defined contents, unlike System.Version
    /// </summary>
    public struct Version : IEquatable<Version>
    {
        //! Core major version. Multiple different Major versions are considered entirely incompatible
        public int Major;
        //! Core minor version. Different Minor versions should load the same core files, but may have an entirely different balance of the ItemTypes.json
        public int Minor;
        //! Major change updates. Changes between these versions are generally all minor as the game progresses along the "steps" that are Minor versions
        public int Build;
        //! Significant changes that do not change the balance of types, not listed in the changelog
        public int Revision;

        public Version(int major, int minor, int build = -1, int revision = -1)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        public Version(JSONNode node)
        {
            // A missing Major or Minor becomes 0, and a missing Build or Revision becomes -1,
            // which is the "unset" value used throughout.
            Major = node.GetAsOrDefault<int>("Major", 0);
            Minor = node.GetAsOrDefault<int>("Minor", 0);
            Build = node.GetAsOrDefault<int>("Build", -1);
            Revision = node.GetAsOrDefault<int>("Revision", -1);
        }

        public Version(string version)
        {
            Major = 0;
            Minor = 0;
            Build = -1;
            Revision = -1;
            //! parse into version obj
            string[] vers = version.Split(versionSplits, StringSplitOptions.RemoveEmptyEntries);
            // int.Parse throws FormatException on a part that is not numeric. Use TryParse for
            // input that may be malformed.
            for (int i = 0; i < vers.Length && i < 4; i++)
            {
                this[i] = int.Parse(vers[i]);
            }
        }

        public int this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return Major;
                    case 1: return Minor;
                    case 2: return Build;
                    case 3: return Revision;
                    default: throw new ArgumentOutOfRangeException("i", i, "Index out of range for version");
                }
            }
            set
            {
                switch (i)
                {
                    case 0: Major = value; break;
                    case 1: Minor = value; break;
                    case 2: Build = value; break;
                    case 3: Revision = value; break;
                    default: throw new ArgumentOutOfRangeException("i", i, "Index out of range for version");
                }
            }
        }

        public override string ToString()
        {
            // Unset (-1) trailing fields are left out of the text, so a Build of -1 with a
            // Revision of 3 still prints all four parts.
            if (Revision >= 0)
            {
                return string.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
            }
            else if (Build >= 0)
            {
                return string.Format("{0}.{1}.{2}", Major, Minor, Build);
            }
            return string.Format("{0}.{1}", Major, Minor);
        }

        public static bool TryParse(string str, out Version version)
        {
            // On failure the output is -1.-1.-1.-1. On success, fields beyond the parsed parts
            // also stay -1, so "1.2" gives 1.2.-1.-1 and not the constructor's 1.2 with Build -1
            // and Major/Minor defaults of 0.
            version = new Version(-1, -1, -1, -1);

            if (str == null || string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            string[] versKeys = str.Split(versionSplits, StringSplitOptions.RemoveEmptyEntries);

            if (versKeys == null || versKeys.Length == 0)
            {
                return false;
            }

            //! try to parse into version obj
            for (int i = 0; i < versKeys.Length && i < 4; i++)
            {
                if (int.TryParse(versKeys[i], out int val))
                {
                    version[i] = val;
                }
                else return false;
            }
            return true;
        }

        public JSONNode ToJSON()
        {
            return new JSONNode(NodeType.Object)
                .SetAs("Major", Major)
                .SetAs("Minor", Minor)
                .SetAs("Build", Build)
                .SetAs("Revision", Revision);
        }

        public int CompareTo(Version other)
        {
            int comp = Major.CompareTo(other.Major);
            if (comp != 0) return comp;
            comp = Minor.CompareTo(other.Minor);
            if (comp != 0) return comp;
            comp = Build.CompareTo(other.Build);
            if (comp != 0) return comp;
            comp = Revision.CompareTo(other.Revision);
            return comp;
        }

        public bool Is(Version other)
        {
            return Is(other.Major, other.Minor, other.Build, other.Revision);
        }

        public bool Is(int major, int minor, int build = -1, int revision = -1)
        {
            return Major == major && Minor == minor && Build == build && Revision == revision;
        }

        public bool IsNewerThan(Version other)
        {
            return IsNewerThan(other.Major, other.Minor, other.Build);
        }

        public bool IsNewerThan(int major, int minor, int build = -1)
        {
            if (Major > major)
            {
                return true;
            }
            else if (Major < major)
            {
                return false;
            }

            if (Minor > minor)
            {
                return true;
            }
            else if (Minor < minor)
            {
                return false;
            }

            if (Build == -1 || build == -1)
            {
                return false;
            }

            if (Build > build)
            {
                return true;
            }
            return false;
        }

        public bool IsSubVersionOf(Version other)
        {
            return IsSubVersionOf(other.Major, other.Minor, other.Build);
        }

        /// <summary>
        /// Returns true if this object is a subversion of the other values.
        /// Runs equals against major & minor values, and also compares build if one is given
        /// </summary>
        public bool IsSubVersionOf(int major, int minor, int build = -1)
        {
            // A build of -1 means "any build", so 1.2.7 is a subversion of (1, 2).
            if (build == -1)
            {
                return Major == major && Minor == minor;
            }
            return Major == major && Minor == minor && Build == build;
        }

        public static bool operator ==(Version a, Version b)
        {
            // All four fields must match, so 1.2 (build -1) is not equal to 1.2.0.
            return a.Is(b.Major, b.Minor, b.Build, b.Revision);
        }

        public static bool operator >(Version a, Version b)
        {
            if (a.Major > b.Major)
            {
                return true;
            }
            else if (a.Major < b.Major)
            {
                return false;
            }

            if (a.Minor > b.Minor)
            {
                return true;
            }
            else if (a.Minor < b.Minor)
            {
                return false;
            }

            if (a.Build > b.Build)
            {
                return true;
            }
            else if (a.Build < b.Build)
            {
                return false;
            }

            if (a.Revision > b.Revision)
            {
                return true;
            }
            return false;
        }

        public static bool operator !=(Version a, Version b)
        {
            return !(a == b);
        }

        public static bool operator >=(Version a, Version b)
        {
            // With -1 meaning unset, 1.2 (build -1) is below 1.2.0 under these operators, because
            // -1 < 0.
            return a > b || a == b;
        }

        public static bool operator <=(Version a, Version b)
        {
            return !(a > b);
        }

        public static bool operator <(Version a, Version b)
        {
            // Any two versions that are not equal and where a is not above b count as a < b. This
            // relies on > comparing every field, Revision included.
            return !(a == b || a > b);
        }

        public override bool Equals(object obj)
        {
            return obj is Version && Equals((Version)obj);
        }

        public bool Equals(Version v)
        {
            return this == v;
        }

        public override int GetHashCode()
        {
            // Each field is multiplied by its own constant before the XOR, so swapping values
            // between fields (such as 1.2 and 2.1) usually gives different hashes.
            return 402653189 * Major ^ 805306457 * Minor ^ 201326611 * Build ^ 100663319 * Revision;
        }

        private static char[] versionSplits = new char[] { '.' };
    }

    /// <summary>
    /// Returns the VersionDefinition stored in <see cref="VersionTrackerClient" />
    /// </summary>
    public static Version Current { get { return VersionTrackerClient.CurrentVersion; } }

    /// <summary>
    /// Checks versions and runs update code if needed, passing in all registered <see cref="VersionUpdater"/> objects if the application is allowed to start
    /// </summary>
    public static void CheckVersion(string file, Version currentVersion)
    {
        // This is the fallback when the file has no version node. It is 0.0.0, so every registered
        // updater above 0.0.0 and up to the current version will run.
        Version activeVersion = new Version(0, 0, 0, -1);

        JSONNode versionJSON = JSON.Deserialize(file, false);

        JSONNode activeVersionNode = null;
        bool versionExists = versionJSON != null && versionJSON.TryGetChild("version", out activeVersionNode);
        if (versionExists)
        {
            activeVersion = new Version(activeVersionNode);
            Log.Write("Detected version {0}", activeVersion);
        }
        //! if never had one, or is of version early dev (pre TrackVersion)
        if (!versionExists || activeVersion.IsSubVersionOf(0, 0, -1))
        {
            versionJSON = new JSONNode(NodeType.Object);
            versionJSON.SetAs("logs", new JSONNode(NodeType.Array));
        }

        bool change = RunUpdater(versionJSON["logs"], activeVersion, currentVersion);

        //! this continues and still rewrites the version file if changed=true and if broken updates are allowed to occur
        if (change)
        {
            versionJSON.SetAs("version", currentVersion.ToJSON());
            // The file is written only while the application quits, so the new version is saved
            // only if that quit completes.
            Application.StartAsyncQuitToComplete(() => { JSON.Serialize(file, versionJSON, 2); });
        }
        // The updater list is cleared after one check. Calling RegisterUpdater after this throws
        // on the null list, so every updater must be registered before CheckVersion.
        versionUpdaters = null;
    }

    private static bool RunUpdater(JSONNode logFile, Version active, Version desired)
    {
        if (desired == active)
        {
            return false;
        }

        // A downgrade runs no updaters but still returns true, so the caller rewrites the stored
        // version to the older one.
        if (desired < active)
        {
            logFile.AddToArray(new JSONNode(NodeType.Object).SetAs(string.Format("Went backwards with updates; not supported! Version was {0}, now {1}", active, desired)));
            return true;
        }

        foreach ((Version vNew, Action<JSONNode> update) in versionUpdaters)
        {
            // Only updaters with active < version <= desired run. Going from 1.0 to 1.2 runs an
            // updater registered for 1.1 or 1.2 but not one for 1.0, and they run in registration
            // order, not version order.
            if (vNew > active && vNew <= desired)
            {
                Log.Write("Checking version between active & desired: {0}", vNew);
                logFile.AddToArray(new JSONNode(NodeType.Object).SetAs(string.Format("Running updater for version {0}. Want to go from {1} to {2}", vNew, active, desired)));
                update?.Invoke(logFile);
            }
        }

        //! This was done after the switch from 0.9 dev to v1.0, so only needed to be done once
        //! Assumes any past non-release versions were on the newest patch version, always get latest
        if (active.IsSubVersionOf(0, 0, -1))
        {
            VersionTrackerClient.UnQueueChangelog();
        }

        return true;
    }

    //! NOTE: Only updates in the range of active < updaterVersion <= desired will be run, be sure you reset the data only in the update you need
    /// <summary>
    /// Meant for use in other plugins, this registers any <paramref name="update"/> to be run based on the version found in the version tracking file
    /// </summary>
    public static void RegisterUpdater(Version newVersion, Action<JSONNode> update)
    {
        versionUpdaters.Add(new ValueTuple<Version, Action<JSONNode>>(newVersion, update));
    }

    private static List<ValueTuple<Version, Action<JSONNode>>> versionUpdaters = new List<ValueTuple<Version, Action<JSONNode>>>();
}
