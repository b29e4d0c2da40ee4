/*
 * Renders a comment in a list cell and picks a template for each comment: the outgoing template
 * when the comment is judged the current user's, the incoming one otherwise.
 */
using Dorbelia.Binding;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.CodeDom.Compiler;

namespace Dorbelia.Cell
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommentOutCell : ViewCell
    {
        public CommentOutCell()
        {
            InitializeComponent();
        }
    }

    public class CommentTemplateSelector : DataTemplateSelector
    {

        /// <summary>
        /// Both templates must be assigned before use; an unset field makes OnSelectTemplate return
        /// null.
        /// </summary>
        public DataTemplate IncomingMessageTemplate;
        public DataTemplate OutgoingMessageTemplate;

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The item is cast with as, so an item that is not a Comment reaches the check as
            // null.
            if (Utils.Extensions.GModel.IsMyComment(item as Comments.Comment))
            {
                return OutgoingMessageTemplate;
            }
            else
            {
                return IncomingMessageTemplate;
            }
        }
    }
}
