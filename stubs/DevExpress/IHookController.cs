// Stand-in for DevExpress's hook controller interface (DevExpress.Utils.Win.Hook); nothing here calls one.
namespace DevExpress.Utils.Win.Hook;

public interface IHookController
{
}
