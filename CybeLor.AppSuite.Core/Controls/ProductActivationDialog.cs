using System.Threading.Tasks;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Dialog to activate a product with e-mail address and authorization code.
/// </summary>
public class ProductActivationDialog
{
	/// <summary>
	/// Get or set identifier of product to activate.
	/// </summary>
	public string? ProductId { get; init; }


	/// <summary>
	/// Show the dialog and wait for its closing.
	/// </summary>
	/// <param name="owner">Owner window.</param>
	/// <returns>Task of showing dialog.</returns>
	public Task ShowDialog(Avalonia.Controls.Window owner)
	{
		var dialog = new ProductActivationDialogImpl { ProductId = this.ProductId };
		dialog.ShowDialog(owner);
		return dialog.WaitForClosingDialogAsync();
	}
}
