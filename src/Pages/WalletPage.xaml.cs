/*
 * Wallet page whose constructor only loads its XAML layout.
 */
namespace PrineVex.Pages;

public partial class WalletPage : ContentPage
{
	public WalletPage() => InitializeComponent();
}
