<%@ Page Language="C#" %>
<%@ Register TagPrefix="su" Namespace="SiteUtils" Assembly="Backend" %>
<script runat="server">
    /// <summary>
    /// 显示登录或当前用户，以及分页的用户列表
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        signin.Visible = !UserHelper.IsAuth;
        signedin.Visible = UserHelper.IsAuth;
        displayname.Text = Server.HtmlEncode(UserHelper.GetUserName);
        roles.Text = Server.HtmlEncode(UserHelper.Role);
        Helper.PagedList(pager, users, UsersHelper.GetAllUsers());
    }

    /// <summary>
    /// 注册并登录
    /// </summary>
    protected void Register_Click(object sender, EventArgs e)
    {
        if (UsersHelper.Register(username.Text, password.Text, "", "", "", "", "", "", "", "", "", "", "") > 0)
        {
            Response.Redirect("default.aspx");
        }
        Helper.Result(this, "用户名已存在");
    }

    /// <summary>
    /// 登录
    /// </summary>
    protected void Login_Click(object sender, EventArgs e)
    {
        if (UsersHelper.Login(username.Text, password.Text) > 0)
        {
            Response.Redirect("default.aspx");
        }
        Helper.Result(this, "用户名或密码错误");
    }

    /// <summary>
    /// 退出
    /// </summary>
    protected void Logout_Click(object sender, EventArgs e)
    {
        UsersHelper.Logout();
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Back end</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="signin" runat="server">
            <asp:TextBox ID="username" runat="server" />
            <asp:TextBox ID="password" TextMode="Password" runat="server" />
            <asp:Button ID="register" Text="Register" OnClick="Register_Click" runat="server" />
            <asp:Button ID="login" Text="Sign in" OnClick="Login_Click" runat="server" />
        </asp:Panel>
        <asp:Panel ID="signedin" runat="server">
            <asp:Literal ID="displayname" runat="server" /> (<asp:Literal ID="roles" runat="server" />)
            <asp:Button ID="logout" Text="Sign out" OnClick="Logout_Click" runat="server" />
        </asp:Panel>
        <asp:Repeater ID="users" runat="server">
            <ItemTemplate><p><%# Server.HtmlEncode(Eval("username").ToString()) %></p></ItemTemplate>
        </asp:Repeater>
        <su:CollectionPager ID="pager" PageSize="1" runat="server" />
    </form>
</body>
</html>
