using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace ZenroTix.Guarita.Views;

public partial class CadastrosView : UserControl
{
    private partial class XamlClosure_3
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            var escopo = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            var linha = new Border();
            linha.Classes.Add("linha");

            var grade = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            linha.Child = grade;

            var dados = new StackPanel();
            grade.Children.Add(dados);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            dados.Children.Add(titulo);

            var nome = new Run();
            nome.Bind(Run.TextProperty, new Binding("Nome"));
            titulo.Inlines!.Add(nome);
            titulo.Inlines.Add(new Run { Text = "   " });

            var parentesco = new Run();
            parentesco.Bind(Run.TextProperty, new Binding("Parentesco"));
            parentesco.Bind(TextElement.ForegroundProperty, parentesco.GetResourceObservable("TextoFraco"));
            parentesco.FontWeight = FontWeight.Normal;
            titulo.Inlines.Add(parentesco);

            var contato = new TextBlock
            {
                FontSize = 12.0
            };
            contato.Classes.Add("fraco");
            dados.Children.Add(contato);

            var telefone = new Run();
            telefone.Bind(Run.TextProperty, new Binding("Telefone"));
            contato.Inlines!.Add(telefone);
            contato.Inlines.Add(new Run { Text = "   " });

            var email = new Run();
            email.Bind(Run.TextProperty, new Binding("Email"));
            contato.Inlines.Add(email);
            contato.Inlines.Add(new Run { Text = "   " });

            var tag = new Run();
            tag.Bind(Run.TextProperty, new Binding("Tag") { Converter = Conversores.Tag });
            contato.Inlines.Add(tag);

            var acoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0
            };
            Grid.SetColumn(acoes, 1);
            grade.Children.Add(acoes);

            var editar = new Button();
            editar.Classes.Add("pequeno");
            editar.Content = "Editar";
            editar.Bind(Button.CommandProperty, new Binding("#Raiz.DataContext.EditarMoradorCommand")
            {
                NameScope = new WeakReference<INameScope?>(escopo)
            });
            editar.Bind(Button.CommandParameterProperty, new Binding());
            acoes.Children.Add(editar);

            var excluir = new Button();
            excluir.Classes.Add("pequeno");
            excluir.Content = "Excluir";
            excluir.Bind(Button.CommandProperty, new Binding("#Raiz.DataContext.ExcluirMoradorCommand")
            {
                NameScope = new WeakReference<INameScope?>(escopo)
            });
            excluir.Bind(Button.CommandParameterProperty, new Binding());
            acoes.Children.Add(excluir);

            return linha;
        }
    }
}
