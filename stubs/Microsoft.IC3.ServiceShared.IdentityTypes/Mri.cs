// Stand-in for Microsoft.IC3.ServiceShared.IdentityTypes.Mri (MriParser, ISkypeIdMri, MriNetworkType): parses "type:id" user MRIs.
using System;

namespace Microsoft.IC3.ServiceShared.IdentityTypes.Mri
{
    /// <summary>A parsed MRI: its numeric type and the id after the first colon.</summary>
    public interface IMri
    {
        int Type { get; }

        string RawValue { get; }
    }

    /// <summary>The network a user id belongs to, told by the prefix of the id.</summary>
    public enum MriNetworkType
    {
        Skype,
        Ems,
        Acs,
    }

    /// <summary>Parses MRIs of the types this stand-in knows (8: user ids).</summary>
    public static class MriParser
    {
        public static bool TryParse<T>(string value, out T mri)
            where T : class, IMri
        {
            mri = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            int colon = value.IndexOf(':');
            if (colon <= 0 || colon == value.Length - 1 || !int.TryParse(value.AsSpan(0, colon), out int type))
            {
                return false;
            }
            IMri parsed = type == User.SkypeIdMri.MriType ? new User.SkypeIdMri(value.Substring(colon + 1)) : null;
            mri = parsed as T;
            return mri != null;
        }
    }
}

namespace Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User
{
    /// <summary>The id part of a user MRI.</summary>
    public sealed class SkypeId
    {
        public SkypeId(string rawValue)
        {
            RawValue = rawValue ?? throw new ArgumentNullException(nameof(rawValue));
        }

        public string RawValue { get; }

        public override string ToString()
        {
            return RawValue;
        }
    }

    /// <summary>A user MRI, "8:&lt;user id&gt;".</summary>
    public interface ISkypeIdMri : IMri
    {
        SkypeId SkypeId { get; }

        /// <summary>Tells the network of the user by the prefix of the id ("orgid:", "live:", "acs:").</summary>
        bool TryClassify(out MriNetworkType type);
    }

    /// <summary>A user MRI, "8:&lt;user id&gt;".</summary>
    public sealed class SkypeIdMri : ISkypeIdMri
    {
        public const int MriType = 8;

        public SkypeIdMri(string skypeId)
        {
            SkypeId = new SkypeId(skypeId);
        }

        public int Type
        {
            get { return MriType; }
        }

        public string RawValue
        {
            get { return SkypeId.RawValue; }
        }

        public SkypeId SkypeId { get; }

        public bool TryClassify(out MriNetworkType type)
        {
            string id = SkypeId.RawValue;
            if (id.StartsWith("orgid:", StringComparison.OrdinalIgnoreCase))
            {
                type = MriNetworkType.Skype;
                return true;
            }
            if (id.StartsWith("acs:", StringComparison.OrdinalIgnoreCase))
            {
                type = MriNetworkType.Acs;
                return true;
            }
            if (id.StartsWith("live:", StringComparison.OrdinalIgnoreCase))
            {
                type = MriNetworkType.Ems;
                return true;
            }
            type = default;
            return false;
        }

        public override string ToString()
        {
            return MriType + ":" + SkypeId.RawValue;
        }
    }
}
