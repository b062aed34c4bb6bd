// Stand-in for Plugin.StoreReview (not served here): the interface that the platform registers.
namespace Plugin.StoreReview.Abstractions
{
    public interface IStoreReview
    {
        void RequestReview();

        void OpenStoreReviewPage(string appId);
    }
}
