// Stand-in for the forum site (dzh.mop.com): serves the board pages and thread pages that the app parses, rendered
// from forum.json, on the address given with --urls. The app keeps its dzh.mop.com URLs and reaches this site
// through http_proxy, so requests come in absolute form; only their path and query count.
using System.Text;
using System.Text.Json;

const int RepliesPerPage = 5;
var boards = JsonSerializer.Deserialize<Forum>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "forum.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).Boards;

var app = WebApplication.Create(args);
app.Run(async context =>
{
    string[] segments = context.Request.Path.Value.Split('/');
    Board board = boards.FirstOrDefault(b => b.Path == context.Request.Path.Value);
    Topic topic = segments.Length == 5 && segments[1] == "topic" && segments[4] == "post.html"
        ? boards.SelectMany(b => b.Threads).FirstOrDefault(t => t.Id.ToString() == segments[2]) : null;
    string html = board != null ? BoardPage(board)
        : topic != null && int.TryParse(segments[3], out int page) ? ThreadPage(topic, page, context.Request.Query["only"] == "1") : null;
    if (html == null)
    {
        context.Response.StatusCode = 404;
        return;
    }
    context.Response.ContentType = "text/html; charset=utf-8";
    await context.Response.WriteAsync(html);
});
app.Run();

static string Link(Topic thread, int page, bool only) => "/topic/" + thread.Id + "/" + page + "/post.html" + (only ? "?only=1" : "");

static string Colour(Topic thread) => thread.Color == null ? "" : " style=\"color:" + thread.Color + "\"";

// Hot threads in the two hot styles, the others in the list style with their reply count.
static string BoardPage(Board board)
{
    var html = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>" + board.Name + "</title></head><body>\n<ul class=\"hot\">\n");
    foreach (Topic t in board.Threads.Where(t => t.Style == 1))
        html.Append("<li class=\"jd\"><div class=\"jdwz\"><a href=\"" + Link(t, 0, false) + "\" target=\"_blank\"" + Colour(t) + ">" + t.Title + "</a></div></li>\n");
    foreach (Topic t in board.Threads.Where(t => t.Style == 2))
        html.Append("<li class=\"hot\"><a href=\"" + Link(t, 0, false) + "\" target=\"right\"" + Colour(t) + ">" + t.Title + "</a></li>\n");
    html.Append("</ul>\n<ul class=\"list\">\n");
    foreach (Topic t in board.Threads.Where(t => t.Style == 3))
        html.Append("<li class=\"tz\"><a href=\"" + Link(t, 0, false) + "\" target=\"rightframe\"" + Colour(t) + ">" + t.Title + "</a> <span class=\"fontH\">" + t.Replies.Length + "</span></li>\n");
    return html.Append("</ul>\n</body></html>\n").ToString();
}

// The author block, the main post on page 0, the page's replies (only the author's with only=1) and the page links.
static string ThreadPage(Topic thread, int page, bool only)
{
    var replies = thread.Replies.Select((r, i) => (Reply: r, Floor: i + 2)).Where(r => !only || r.Reply.User == thread.Author).ToList();
    int pageCount = Math.Max(1, (replies.Count + RepliesPerPage - 1) / RepliesPerPage);
    if (page < 0 || page >= pageCount)
        return null;
    var html = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>" + thread.Title + "</title></head><body>\n");
    html.Append("<div class=\"xxL\"><div class=\"inner\"><div class=\"zz\">楼主: " + thread.Author + "</div><div class=\"sj\">发表于 " + thread.Time + "</div></div></div>\n");
    if (page == 0)
        html.Append("<div class=\"tznrP\"><div class=\"nr\">" + thread.Content + "</div></div>\n");
    foreach (var r in replies.Skip(page * RepliesPerPage).Take(RepliesPerPage))
        html.Append("<div class=\"tzhfP\"><div class=\"hfr\">" + r.Floor + "楼 " + r.Reply.User + "</div><div class=\"nr\">" + r.Reply.Text + "</div></div>\n");
    html.Append("<div class=\"page\"><a href=\"" + Link(thread, 0, only) + "\">首页</a>");
    if (page + 1 < pageCount)
        html.Append(" <a href=\"" + Link(thread, page + 1, only) + "\">下一页</a>");
    return html.Append(" <a href=\"" + Link(thread, pageCount - 1, only) + "\">尾页</a></div>\n</body></html>\n").ToString();
}

record Forum(Board[] Boards);

record Board(string Path, string Name, Topic[] Threads);

record Topic(int Id, int Style, string Title, string Color, string Author, string Time, string Content, Reply[] Replies);

record Reply(string User, string Text);
