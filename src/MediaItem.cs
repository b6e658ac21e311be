namespace QuaneRa
{
    /// <summary>A video for the front page and the address of its poster image.</summary>
    internal sealed record MediaItem(string VideoId, string ImageUrl);
}
