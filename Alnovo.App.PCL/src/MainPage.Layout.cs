/*
 * Sizes the face and finger buttons in proportion to the page and builds the row template for a
 * user list. Each row shows an image, the client name and a Delete button. Tapping a row or
 * pressing Delete runs a command looked up on the BindingContext of the object held in mainPage,
 * and the row's own item is passed as the command parameter.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Alnovo.App.PCL
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			// Each button takes about 83% of the width and 73% of the height. For example, a
			// 300×600 page gives 300/3*2.5 = 250 wide and 600/3*2.2 = 440 high.
			myFaceButton.WidthRequest = width / 3 * 2.5;
			myFaceButton.HeightRequest = height / 3 * 2.2;
			myFingerButton.WidthRequest = width / 3 * 2.5;
			myFingerButton.HeightRequest = height / 3 * 2.2;
		}

		private DataTemplate CreateUserTemplate()
		{
			return new DataTemplate(() =>
			{
				var grid = new Grid { InputTransparent = false };

				var tapGesture = new TapGestureRecognizer();
				// The source is mainPage so the command path resolves outside the row's item.
				tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.UserSelectedCommand", source: mainPage));
				// The "." path passes the row's own item as the command parameter.
				tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				grid.GestureRecognizers.Add(tapGesture);

				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				var userImage = new Image
				{
					VerticalOptions = LayoutOptions.Center,
					Source = "user.png",
					Margin = new Thickness(5, 0, 0, 0)
				};
				Grid.SetRow(userImage, 0);
				Grid.SetColumn(userImage, 0);
				// The row span of 2 centers the content across both rows. The separator sits in
				// row 1 under all three columns.
				Grid.SetRowSpan(userImage, 2);
				grid.Children.Add(userImage);

				var clientNameLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					InputTransparent = true,
					Margin = new Thickness(5, 0, 0, 0)
				};
				clientNameLabel.SetBinding(Label.TextProperty, new Binding("ClientName"));
				Grid.SetRow(clientNameLabel, 0);
				Grid.SetColumn(clientNameLabel, 1);
				Grid.SetRowSpan(clientNameLabel, 2);
				grid.Children.Add(clientNameLabel);

				var deleteButton = new Button
				{
					Text = "Delete",
					VerticalOptions = LayoutOptions.Center
				};
				deleteButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.DeleteUserCommand", source: mainPage));
				deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
				Grid.SetRow(deleteButton, 0);
				Grid.SetColumn(deleteButton, 2);
				Grid.SetRowSpan(deleteButton, 2);
				grid.Children.Add(deleteButton);

				var separator = new BoxView { HeightRequest = 1 };
				// The first color is used in the light theme and white in the dark theme.
				separator.SetOnAppTheme(BoxView.ColorProperty, Color.FromHex("#dddddd"), Color.White);
				Grid.SetRow(separator, 1);
				Grid.SetColumn(separator, 0);
				Grid.SetColumnSpan(separator, 3);
				grid.Children.Add(separator);

				return new ContentView { Content = grid };
			});
		}

	}
}
