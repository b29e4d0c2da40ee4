/*
 * A Xamarin.Forms page for creating a new product, or for viewing and editing an existing one,
 * depending on whether the constructor gets an id. The constructor fixes the mode first, then
 * loads the product from ProductsApi in edit mode and wires up the entry events. Edits pass
 * through the ProductName, ProductCode and ProductTitle setters into UpdatedProduct. Saving
 * validates UpdatedProduct, checks its code for a duplicate through VerifyProductCode and sends it
 * to the API. After a successful save the page pops itself and reports UpdatedProduct through
 * OnProductChangeNotify, passing true for an edit and false for a creation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Utils;
using Dorbelia.Api;
using Acr.UserDialogs;
using Dorbelia.Translations;
using Dorbelia.Res;
using Dorbelia.CustomView;

namespace Dorbelia.Pages.Mgmt
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProductDetailsPage : ContentPage
	{
		
		public const int PRODUCT_CREATE_MODE = 0;
		public const int PRODUCT_EDIT_MODE = 1;
		public const int PRODUCT_DEFAULT_ID = -1;

		/// <summary>
		/// Snapshot of the product as loaded from the server, kept unchanged so IsProductUpdated
		/// can compare the working copy against it.
		/// </summary>
		private Product SelectedProduct;

		/// <summary>
		/// Working copy filled by the property setters and by SetUpdateProduct; this is the object
		/// sent on create or update.
		/// </summary>
		Product UpdatedProduct = new Product();

		private int pageMode;

		private int productId;

		private bool isEditable;

		private string productName;
		private string productCode;
		private string productTitle;

		public Action<Product, bool> OnProductChangeNotify;

		ProgressDialogConfig LoadingConfig = new ProgressDialogConfig
		{
			Title = AppStrings.Loading,
			IsDeterministic = false,
			MaskType = MaskType.None
		};

		ProgressDialogConfig ValidatingConfig = new ProgressDialogConfig
		{
			Title = AppStrings.ValidatingConfigMessage,
			IsDeterministic = false,
			MaskType = MaskType.None
		};

		/// <summary>
		/// Shared handle for the loading and validation spinners; the save paths use their own
		/// local dialogs.
		/// </summary>
		IProgressDialog dialog;

		public int PageMode
		{
			get
			{
				return pageMode;
			}
			set
			{
				// Relabels the save button, so this may only be set after InitializeComponent has
				// created SaveButton.
				SaveButton.Text = value == PRODUCT_CREATE_MODE ? AppStrings.Create : AppStrings.Edit;
				pageMode = value;
			}
		}

		public int SelectedProductId
		{
			get
			{
				return productId;
			}
			set
			{
				// In create mode any id is replaced by PRODUCT_DEFAULT_ID, so PageMode must be set
				// before this property, as the constructor does.
				productId = (PageMode == PRODUCT_EDIT_MODE) ? value : PRODUCT_DEFAULT_ID;
			}
		}

		public bool IsEditable
		{
			get
			{
				return isEditable;
			}
			set
			{
				EnableProductFields(value);
				isEditable = value;
			}
		}

		public String ProductName
		{
			get
			{
				return productName;
			}
			set
			{
				// Each change copies the value into UpdatedProduct, then shows the empty-field
				// error while the value is null or empty and hides it otherwise.
				UpdatedProduct.ProductName = value;
				ShowHideProductNameAlert(string.IsNullOrEmpty(value), false, AppStrings.ProductNameEmptyMessage);
				productName = value;
			}
		}

		public String ProductCode
		{
			get
			{
				return productCode;
			}
			set
			{
				UpdatedProduct.ProductCode = value;
				ShowHideProductCodeAlert(string.IsNullOrEmpty(value), false, AppStrings.ProductCodeEmptyMessage);
				productCode = value;
			}
		}

		public String ProductTitle
		{
			get
			{
				return productTitle;
			}
			set
			{
				UpdatedProduct.Title = value;
				productTitle = value;
				ShowHideProductTitleAlert(string.IsNullOrEmpty(value), false, AppStrings.ProductTitleEmptyMessage);
			}
		}

		public ProductDetailsPage(int id = PRODUCT_DEFAULT_ID)
		{
			InitializeComponent();

			BindingContext = this;
			// Example: new ProductDetailsPage() gives create mode with id -1, and new
			// ProductDetailsPage(7) gives edit mode with id 7.
			PageMode = (id == PRODUCT_DEFAULT_ID) ? PRODUCT_CREATE_MODE : PRODUCT_EDIT_MODE;
			SelectedProductId = id;

			LoadProductDetails();
			AddListeners();
		}

		private async void LoadProductDetails()
		{
			// Create mode needs no fetch and just unlocks the fields; edit mode loads the product,
			// fills the entries and locks them until Edit is tapped.
			if (PageMode == PRODUCT_CREATE_MODE)
			{
				IsEditable = true;
				return;
			}
			dialog = UserDialogs.Instance.Progress(LoadingConfig);
			var response = await ProductsApi.GetProductById2(SelectedProductId);
			if (response.IsSuccess)
			{
				SelectedProduct = response.First;
				// A successful response without a product shows an internal error toast and leaves
				// the entries empty.
				if (SelectedProduct == null)
				{
					dialog.Dispose();
					UIUtils.ShortToast(AppStrings.ResponseInternalError);
					return;
				}
				// Copies the loaded values, including Id, into the working copy before the entries
				// are filled, so the duplicate check and the change check start from the server
				// values.
				SetUpdateProduct();
				ProductCodeEntry.Text = SelectedProduct.ProductCode;
				ProductNameEntry.Text = SelectedProduct.ProductName;
				ProductTitleEntry.Text = SelectedProduct.Title;

				IsEditable = false;
			}
			dialog.Dispose();
		}

		private void SetUpdateProduct()
		{
			UpdatedProduct.Id = SelectedProduct.Id;
			UpdatedProduct.ProductCode = SelectedProduct.ProductCode;
			UpdatedProduct.ProductName = SelectedProduct.ProductName;
			UpdatedProduct.Title = SelectedProduct.Title;
		}

		private void AddListeners()
		{
			ProductCodeEntry.Unfocused += async (object sender, FocusEventArgs e) => {
				// On leaving the code entry the code is checked without a spinner. For non-empty
				// text, a false result shows ProductCodeNotRegistered in the success colour, and a
				// true result shows ProductCodeAlreadyRegistered in the error colour.
				if( !e.IsFocused ) {
					bool isValid = await VerifyProductCode(false);
					if( !string.IsNullOrEmpty(ProductCodeEntry.Text) ) {
						string message = !isValid ? AppStrings.ProductCodeNotRegistered : AppStrings.ProductCodeAlreadyRegistered;
						ShowHideProductCodeAlert(true, !isValid, message);
					}
				}
			};
			// The Completed events chain title to code to name, and Completed on the name entry
			// runs the save handler.
			ProductTitleEntry.Completed += delegate (object s, EventArgs e) {
				ProductCodeEntry.Focus();
			};
			ProductCodeEntry.Completed += delegate (object s, EventArgs e) {
				ProductNameEntry.Focus();
			};
			ProductNameEntry.Completed += OnClickSave;
		}

		/// <summary>
		/// Returns true only when the code is non-empty, the lookup succeeds, and its first match
		/// has an Id different from UpdatedProduct.Id, meaning another product holds the code.
		/// Example: editing product 5 with a code held by product 5 gives false, but if product 9
		/// holds it, the result is true. An empty code, a failed call or an empty list all give
		/// false.
		/// </summary>
		private async Task<bool> VerifyProductCode( bool needLoadingIndicator ) {
			if (string.IsNullOrEmpty(UpdatedProduct.ProductCode))
			{
				return false;
			}
			if (needLoadingIndicator){
				dialog = UserDialogs.Instance.Progress(ValidatingConfig);
			}
			var response = await ProductsApi.GetProduct(UpdatedProduct.ProductCode);
			if (needLoadingIndicator)
			{
				dialog.Dispose();
			}
			if (response.IsSuccess)
			{
				var list = response.Data as System.Collections.Generic.List<Product>;
				return (list != null && list.Count > 0) && (list.First().Id != UpdatedProduct.Id);
			}
			return false;
		}

		private async void OnClickSave(object sender, EventArgs e)
		{
			if (PageMode == PRODUCT_CREATE_MODE)
			{
				await CreateNewProduct();
			}
			else
			{
				await EditExistingProduct();
			}
		}

		private async Task EditExistingProduct()
		{
			// The first tap on a locked page only unlocks the fields and changes the button to
			// Update; later taps validate and save only when a field differs.
			if( IsEditable ) {
				if (!IsValidInput())
				{
					return;
				}
				if (IsProductUpdated())
				{
					await UpdateProduct();
				}
				else
				{
					UIUtils.ShortToast( AppStrings.NoUpdatesFound );
				}
				return;
			}
			IsEditable = !isEditable;
			SaveButton.Text = isEditable ? AppStrings.Update : AppStrings.Edit;
		}

		private async Task UpdateProduct()
		{
			//VERIFY DUPLICATE CODE
			bool isDuplicateCode = await VerifyProductCode(true);
			// Only a code not held by another product reaches the API; otherwise the code alert
			// shows the duplicate message in the error colour, because !isDuplicateCode is false
			// here.
			if ( !isDuplicateCode){
				IProgressDialog dialog = UserDialogs.Instance.Progress( LoadingConfig );
				var response = await ProductsApi.UpdateProduct( UpdatedProduct );
				dialog.Dispose();
				UIUtils.ShortToast(response.Message);
				if (response.IsSuccess)
				{
					// The page is popped before the callback runs, so the listener receives the
					// product after this page has left the stack.
					await Navigation.PopAsync();
					OnProductChangeNotify.Invoke(UpdatedProduct, true);
				}
			}else{
				ShowHideProductCodeAlert(true, !isDuplicateCode, AppStrings.ProductCodeAlreadyRegistered);
			}
		}

		private bool IsProductUpdated()
		{
			// True when any of the three fields differs from the loaded snapshot, compared as
			// case-sensitive ordinal strings.
			return (SelectedProduct.ProductCode != UpdatedProduct.ProductCode || !SelectedProduct.ProductName.Equals(UpdatedProduct.ProductName) || !SelectedProduct.Title.Equals(UpdatedProduct.Title));
		}

		private async Task CreateNewProduct()
		{
			if (!IsValidInput())
			{
				return;
			}

			//VERIFY DUPLICATE CODE
			bool isDuplicateCode = await VerifyProductCode(true);
			if( !isDuplicateCode ){
				IProgressDialog dialog = UserDialogs.Instance.Progress( LoadingConfig );
				var response = await ProductsApi.AddNewProduct(UpdatedProduct);
				dialog.Dispose();
				UIUtils.ShortToast(response.Message);
				if (response.IsSuccess)
				{
					// For a create call, Data holds the new id as a boxed int, which is stored so
					// the callback gets the product with its server id.
					UpdatedProduct.Id = (int) response.Data;
					await Navigation.PopAsync();
					OnProductChangeNotify.Invoke(UpdatedProduct, false);
				}
			}else{
				ShowHideProductCodeAlert(true, !isDuplicateCode, AppStrings.ProductCodeAlreadyRegistered);
			}
		}

		private bool IsValidInput()
		{
			// Checks title, then code, then name, and shows an alert only for the first empty
			// field found.
			if (string.IsNullOrEmpty(UpdatedProduct.Title))
			{
				ShowHideProductTitleAlert(true, false, AppStrings.ProductTitleEmptyMessage);
				return false;
			}
			if (string.IsNullOrEmpty(UpdatedProduct.ProductCode))
			{
				ShowHideProductCodeAlert(true, false, AppStrings.ProductCodeEmptyMessage);
				return false;
			}
			if (string.IsNullOrEmpty(UpdatedProduct.ProductName))
			{
				ShowHideProductNameAlert(true, false, AppStrings.ProductNameEmptyMessage);
				return false;
			}
			return true;
		}

		private void ShowHideProductNameAlert(bool showAlert, bool isSuccessMessage, string message)
		{
			// Hiding leaves the old text and colour on the label; both are replaced the next time
			// it is shown.
			ProductNameAlertLabel.IsVisible = showAlert;
			if (showAlert)
			{
				ProductNameAlertLabel.TextColor = GetAlertMessageTextColor(isSuccessMessage);
				ProductNameAlertLabel.Text = message;
			}
		}

		private void ShowHideProductTitleAlert(bool showAlert, bool isSuccessMessage, string message)
		{
			ProductTitleAlertLabel.IsVisible = showAlert;
			if (showAlert)
			{
				ProductTitleAlertLabel.TextColor = GetAlertMessageTextColor(isSuccessMessage);
				ProductTitleAlertLabel.Text = message;
			}
		}

		private void ShowHideProductCodeAlert(bool showAlert, bool isSuccessMessage, string message)
		{
			ProductCodeAlertLabel.IsVisible = showAlert;
			if (showAlert)
			{
				ProductCodeAlertLabel.TextColor = GetAlertMessageTextColor(isSuccessMessage);
				ProductCodeAlertLabel.Text = message;
			}
		}

		private void EnableProductFields(bool IsEditable)
		{
			ProductCodeEntry.IsEnabled = IsEditable;
			ProductNameEntry.IsEnabled = IsEditable;
			ProductTitleEntry.IsEnabled = IsEditable;
		}

		/// <summary>
		/// Maps false to XColor.ErrorColor and true to XColor.SuccessColor for all three alert
		/// labels.
		/// </summary>
		private Color GetAlertMessageTextColor(Boolean IsSuccess)
		{
			if (!IsSuccess)
			{
				return XColor.ErrorColor;
			}
			return XColor.SuccessColor;
		}
	}
}
