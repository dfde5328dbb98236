// Stand-in for the host platform's user services (namespace CALBEREL.Atlas.User.ATUserServices): the filter kinds
// for listing users (IATUserManager.UserGetAll3).
namespace CALBEREL.Atlas.User.ATUserServices
{
    public static class ATUserServices
    {
        public static class User
        {
            public enum Filter
            {
                /// <summary>Users whose first, last, full or account name contains the value (any case).</summary>
                Name,
            }
        }
    }
}
