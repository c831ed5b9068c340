/*
 * String codes for integration actions, one per user or directory-object operation. Each value
 * matches the same-named constant in IntegrationEvents, so either class yields identical codes.
 */
namespace Integrations;

public static class IntegrationActions
{
    public const string UserChangePassword = "ADSSP.USER.PASSWORD.UPDATE";
    public const string UserResetPassword = "ADSSP.USER.PASSWORD.RESET";
    public const string UserUpdateProfile = "ADSSP.USER.PROFILE.UPDATE";
    public const string UserAccountUnlock = "ADSSP.USER.ACCOUNT.UNLOCK";
    public const string UserNewEnrollment = "ADSSP.USER.ENROLLMENT.NEW";
    public const string UserUpdateEnrollment = "ADSSP.USER.ENROLLMENT.UPDATE";
    public const string CreateObject = "ADSSP.OBJECT.CREATE";
    public const string UpdateObject = "ADSSP.OBJECT.UPDATE";
    public const string DeleteObject = "ADSSP.OBJECT.DELETE";
}
