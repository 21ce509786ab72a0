/*
 * Declares a contract for something that can reload its content asynchronously.
 */
namespace Ixralio.Windows.Pages;

public interface IRefreshable
{
    Task RefreshAsync();
}
