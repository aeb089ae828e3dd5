/*
 * An application/problem+json error body: its title, status and detail text.
 */
namespace Dalnonix.Query.Base.Api.Models.Internal
{
    public class ProblemDetailsModel
    {
        public string Title { get; set; }
        public int? Status { get; set; }
        public string Detail { get; set; }
    }
}
