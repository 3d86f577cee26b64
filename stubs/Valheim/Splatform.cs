// Stand-in for Valheim's Splatform platform ids ("Steam_76561198000000001").
namespace Splatform
{
    public readonly record struct Platform(string Name)
    {
        public override string ToString() => Name;
    }

    public readonly record struct PlatformUserID(Platform Platform, string UserID)
    {
        /// <summary>Parses "Platform_id"; text without a platform prefix does not parse.</summary>
        public static bool TryParse(string text, out PlatformUserID id)
        {
            int i = text?.IndexOf('_') ?? -1;
            id = i > 0 && i < text!.Length - 1 ? new(new Platform(text[..i]), text[(i + 1)..]) : default;
            return i > 0 && i < text!.Length - 1;
        }

        public override string ToString() => Platform + "_" + UserID;
    }
}
