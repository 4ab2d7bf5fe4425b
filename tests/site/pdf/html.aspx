<%@ Page Language="C#" %>
<script runat="server">
    // Converts the HTML of sample.html (relative links resolve against this request) and sends the PDF.
    protected void Page_Load(object sender, EventArgs e)
    {
        string html = System.IO.File.ReadAllText(Server.MapPath("sample.html"));
        EvnoLix.Convertor.PDF.HTML2PDF pdf = new EvnoLix.Convertor.PDF.HTML2PDF(html);
        Response.Clear();
        Response.ContentType = "application/pdf";
        pdf.Save(Response.OutputStream);
        Response.End();
    }
</script>
