/// <summary>
/// 域用户信息
/// </summary>
public class ADUserInfo
{
    /// <summary>
    /// A plain holder with no logic; every property starts null, and this class neither fills nor
    /// checks any of them.
    /// </summary>
    public string ADPath { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string Office { get; set; }
    public string Tel { get; set; }
    public string Email { get; set; }
    public string Fax { get; set; }
    public string Username { get; set; }
    public string City { get; set; }
    public string Title { get; set; }
    public string Department { get; set; }
    public string Company { get; set; }
}
