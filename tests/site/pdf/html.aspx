<%@ Page Language="C#" %>
<script runat="server">
    // Converts the HTML of sample.html inside this request (its relative links resolve against the
    // request) and sends the PDF. ?paragraphs=n adds n numbered paragraphs; ?pages=1 lays the content
    // out on A4 pages instead of one page as tall as the content.
    protected void Page_Load(object sender, EventArgs e)
    {
        string html = System.IO.File.ReadAllText(Server.MapPath("sample.html"));
        int n;
        if (int.TryParse(Request.QueryString["paragraphs"], out n))
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 1; i <= n; i++)
                sb.Append("<p>Paragraph number " + i + " of the long document.</p>\n");
            html = html.Replace("</body>", sb + "</body>");
        }
        EvnoLix.Convertor.PDF.HTML2PDF pdf = new EvnoLix.Convertor.PDF.HTML2PDF(html);
        if (Request.QueryString["pages"] == "1")
            pdf.RenderSinglePageContent = false;
        Response.Clear();
        Response.ContentType = "application/pdf";
        pdf.Save(Response.OutputStream);
        Response.End();
    }
</script>
