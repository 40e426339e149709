/*
 * Looks up Active Directory user accounts in every domain listed in ~/app_data/ad.xml and maps
 * each entry found into an ADUserInfo. GetAdUser and SearchAdUsers follow the same path: read the
 * file, bind to LDAP once per row, run a filter for person users whose user-supplied part goes
 * through EscapeLdapFilter, and copy the attributes with GetProperty. GetAdUser stops at the first
 * domain that has a match, while SearchAdUsers collects matches from all domains. Errors during a
 * search are caught and discarded, so a domain that cannot be reached behaves like one with no
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.DirectoryServices;
using System.Net.Security;
using System.Web;
using System.IO;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Xml.Serialization;
public class ADHelper
{
    /// <summary>
    /// Returns the first value of a multi-valued attribute as text, or an empty string when the
    /// result has no such attribute, so mapped fields read as empty instead of missing.
    /// </summary>
    public static string GetProperty(SearchResult searchResult, string propertyName)
    {
        if (searchResult.Properties.Contains(propertyName))
        {
            return searchResult.Properties[propertyName][0].ToString();
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Replaces each character that has meaning in an LDAP filter value with a backslash and its
    /// two-digit hex code, e.g. "a*(b)" becomes "a\2a\28b\29"; null or empty input is returned
    /// unchanged.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        StringBuilder sb = new StringBuilder();
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': sb.Append("\\5c"); break;
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\0': sb.Append("\\00"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    public static ADUserInfo GetAdUser(string samaccountname)
    {
        ADUserInfo adinfo = new ADUserInfo();
        string domain = "";
        string admin = "";
        string password = "";
        string ldap = "";
        string line;
        string domainlist = "";
        // Each non-empty line of the file is one domain entry of the form
        // host;domain;account;password, despite the .xml extension. Lines are joined with '$' and
        // split on it again below, so a '$' inside a line splits that line into separate rows.
        FileStream fs = new FileStream(System.Web.HttpContext.Current.Server.MapPath("~/app_data/ad.xml"), FileMode.OpenOrCreate, FileAccess.Read);
        StreamReader streamReader = new StreamReader(fs);
        while ((line = streamReader.ReadLine()) != null)
        {
            if (line != "")
            {
                domainlist += line + "$";
            }
        }
        streamReader.Close();
        string[] domains;

        DirectoryEntry aEntry;
        DirectorySearcher ds;
        SearchResult oResult;
        foreach (string row in domainlist.Split('$'))
        {
            if (row != "")
            {
                domains = row.Split(';');
                ldap = domains[0].Trim();
                domain = domains[1].Trim();
                admin = domains[2].Trim();
                password = domains[3].Trim();
                aEntry = new DirectoryEntry("LDAP://" + ldap, domain + "\\" + admin, password, AuthenticationTypes.Secure);
                ds = new DirectorySearcher(aEntry);
                ds.PageSize = 250;
                // Matches the account name exactly; because of the escaping, a '*' in the input is
                // matched literally and does not act as a wildcard.
                ds.Filter = "(&(objectClass=user)(objectCategory=person)(|(samaccountname=" + EscapeLdapFilter(samaccountname) + ")))";
                oResult = null;
                // A failed bind or search leaves oResult null, so the loop moves on to the next
                // domain instead of aborting.
                try
                {
                    oResult = ds.FindOne();
                }
                catch
                {

                }
                // First match wins: domains are tried in file order and the remaining rows are not
                // queried.
                if (oResult != null)
                {
                    adinfo.ADPath = oResult.Path;
                    adinfo.FirstName = GetProperty(oResult, "givenName");
                    adinfo.LastName = GetProperty(oResult, "sn");
                    adinfo.DisplayName = GetProperty(oResult, "DisplayName");
                    adinfo.Description = GetProperty(oResult, "Description");
                    adinfo.Office = GetProperty(oResult, "physicalDeliveryOfficeName");
                    adinfo.Tel = GetProperty(oResult, "telephoneNumber");
                    adinfo.Email = GetProperty(oResult, "mail");
                    adinfo.Fax = GetProperty(oResult, "facsimileTelephoneNumber");
                    adinfo.Username = GetProperty(oResult, "sAMAccountname");
                    adinfo.City = GetProperty(oResult, "l");
                    adinfo.Title = GetProperty(oResult, "Title");
                    adinfo.Department = GetProperty(oResult, "Department");
                    adinfo.Company = GetProperty(oResult, "Company");
                    try
                    {
                        ds.Dispose();
                    }
                    catch
                    {

                    }
                    aEntry.Dispose();
                    return adinfo;

                }
                try
                {
                    ds.Dispose();
                }
                catch
                {

                }
                aEntry.Dispose();
            }
        }

        // Reached when the file has no usable rows or no domain returned the account.
        return null;
    }

    /// <summary>
    /// Returns every person user whose DisplayName starts with the given text, across all
    /// configured domains, in domain order; a person found in two domains appears twice.
    /// </summary>
    public static List<ADUserInfo> SearchAdUsers(string givenname)
        {

            List<ADUserInfo> lisUserinfo = new List<ADUserInfo>();
            string domain = "";
            string admin = "";
            string password = "";
            string ldap = "";
            string line;
            string domainlist = "";
            FileStream fs = new FileStream(System.Web.HttpContext.Current.Server.MapPath("~/app_data/ad.xml"), FileMode.OpenOrCreate, FileAccess.Read);
            StreamReader streamReader = new StreamReader(fs);
            while ((line = streamReader.ReadLine()) != null)
            {
                if (line != "")
                {
                    domainlist += line + "$";
                }
            }
            streamReader.Close();
            string[] domains;

            DirectoryEntry aEntry;
            DirectorySearcher ds;
            SearchResultCollection users;
            foreach (string row in domainlist.Split('$'))
            {
                if (row != "")
                {
                    domains = row.Split(';');
                    ldap = domains[0].Trim();
                    domain = domains[1].Trim();
                    admin = domains[2].Trim();
                    password = domains[3].Trim();
                    aEntry = new DirectoryEntry("LDAP://" + ldap, domain + "\\" + admin, password, AuthenticationTypes.Secure);
                    ds = new DirectorySearcher(aEntry);
                    // A non-zero page size makes the searcher fetch results in pages of 250
                    // instead of one single response.
                    ds.PageSize = 250;
                    // Only the appended '*' acts as a wildcard: "Jo" gives (DisplayName=Jo*),
                    // while an empty or null input gives (DisplayName=*), which matches every user
                    // that has a display name.
                    ds.Filter = "(&(objectClass=user)(objectCategory=person)(|(DisplayName=" + EscapeLdapFilter(givenname) + "*)))";
                    users = null;
                    try
                    {                      
                        users = ds.FindAll();
                    }
                    catch
                    {

                    }
                    if (users != null)
                    {
                        foreach (SearchResult oResult in users)
                        {
                          
                            // Each entry is mapped inside its own try, so an entry that throws is
                            // skipped and the remaining entries are still collected.
                            try
                            {
                                ADUserInfo adinfo = new ADUserInfo();
                                adinfo.ADPath = oResult.Path;
                                adinfo.FirstName = GetProperty(oResult, "givenName");
                                adinfo.LastName = GetProperty(oResult, "sn");
                                adinfo.DisplayName = GetProperty(oResult, "DisplayName");
                                adinfo.Description = GetProperty(oResult, "Description");
                                adinfo.Office = GetProperty(oResult, "physicalDeliveryOfficeName");
                                adinfo.Tel = GetProperty(oResult, "telephoneNumber");
                                adinfo.Email = GetProperty(oResult, "mail");
                                adinfo.Fax = GetProperty(oResult, "facsimileTelephoneNumber");
                                adinfo.Username = GetProperty(oResult, "sAMAccountname");
                                adinfo.City = GetProperty(oResult, "l");
                                adinfo.Title = GetProperty(oResult, "Title");
                                adinfo.Department = GetProperty(oResult, "Department");
                                adinfo.Company = GetProperty(oResult, "Company");
                                lisUserinfo.Add(adinfo);
                            }
                            catch
                            {

                            }

                        }
                        // The result collection is disposed before the searcher and directory
                        // entry it came from.
                        users.Dispose();
                    }
                    try
                    {
                        ds.Dispose();
                    }
                    catch
                    {

                    }
                    aEntry.Dispose();
                }
            }

            // Empty when no domain matched or every search failed.
            return lisUserinfo;
        }
}
