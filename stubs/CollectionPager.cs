// Stand-in for SiteUtils.CollectionPager, a third-party paging control that no registry serves.
// It holds only the members that Helper.PagedList calls: it pages its DataSource by the request's
// "page" query string value and renders plain links to its pages.
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SiteUtils
{
    /// <summary>
    /// Pages a collection for a bound DataList or Repeater and renders links to the pages
    /// </summary>
    public class CollectionPager : Control
    {
        /// <summary>
        /// The most page links to render
        /// </summary>
        public int MaxPages { get; set; }

        /// <summary>
        /// Rows on one page
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// The whole collection
        /// </summary>
        public IEnumerable DataSource { get; set; }

        /// <summary>
        /// The control that shows the current page
        /// </summary>
        public Control BindToControl { get; set; }

        /// <summary>
        /// The current page of DataSource
        /// </summary>
        public PagedDataSource DataSourcePaged
        {
            get
            {
                PagedDataSource paged = new PagedDataSource();
                paged.DataSource = DataSource;
                paged.AllowPaging = true;
                paged.PageSize = PageSize;
                paged.CurrentPageIndex = Math.Max(Math.Min(CurrentPage, paged.PageCount), 1) - 1;
                return paged;
            }
        }

        /// <summary>
        /// The page number the request asks for, 1 when it asks for none
        /// </summary>
        private int CurrentPage
        {
            get
            {
                int page;
                if (!int.TryParse(HttpContext.Current.Request.QueryString["page"], out page) || page < 1)
                {
                    page = 1;
                }
                return page;
            }
        }

        /// <summary>
        /// Renders a link to every page but the current one
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            PagedDataSource paged = DataSourcePaged;
            int pages = Math.Min(paged.PageCount, MaxPages > 0 ? MaxPages : paged.PageCount);
            HttpRequest request = HttpContext.Current.Request;
            for (int i = 1; i <= pages; i++)
            {
                if (i == paged.CurrentPageIndex + 1)
                {
                    writer.Write("<span>" + i + "</span> ");
                }
                else
                {
                    var query = HttpUtility.ParseQueryString(request.Url.Query);
                    query["page"] = i.ToString();
                    writer.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(request.Path + "?" + query) + "\">" + i + "</a> ");
                }
            }
        }
    }
}
