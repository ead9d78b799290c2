using CybeLor.AppSuite.Controls;
using CybeLor.AppSuite.Product;
using System;

namespace CybeLor.Example;

/// <summary>
/// Job which shows the product activation dialog over the main window.
/// </summary>
static class ActivateJob
{
	// ID of product to activate.
	const string ProductId = "ExampleProduct";


	/// <summary>
	/// Show the dialog, then close the main window.
	/// </summary>
	/// <param name="mainWindow">Main window.</param>
	public static async void Run(MainWindow mainWindow)
	{
		await new ProductActivationDialog { ProductId = ProductId }.ShowDialog(mainWindow);
		Console.WriteLine(ProductManager.Default.TryGetProductState(ProductId, out var state)
			? $"Product '{ProductId}': {state}."
			: $"Product '{ProductId}' is not registered.");
		mainWindow.Close();
	}
}
