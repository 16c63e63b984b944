/*
 * Numbered credential kinds; Unknown is zero, the enum's default value.
 */
namespace Garbenia.EAC.MobileCredential
{ 
    public enum CredentialType
    {
        Unknown = 0,
        Wiegand = 1,
        Mobile = 2,
        Generic = 3
    }
}
