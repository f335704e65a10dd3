// The start: plays Unity's part for SPCWizard's one scene, then takes the user's actions from
// standard input and prints the screen after each.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public static class Program
{
    public static void Main()
    {
        var scene = new GameObject();
        var document = scene.AddComponent<UIDocument>();
        document.visualTreeAsset = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SPCWizard.uxml");
        scene.AddComponent<SPCWizard>();
        Show(document.rootVisualElement);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // As Unity logs an exception and keeps running, so does the start.
            try
            {
                Act(document.rootVisualElement, line.Split(new[] { ' ' }, 3));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            Show(document.rootVisualElement);
        }
    }

    // click NAME, type NAME TEXT or select NAME INDEX...; an action reaches only an element on screen.
    static void Act(VisualElement root, string[] words)
    {
        var element = root.Q<VisualElement>(words.ElementAtOrDefault(1));
        if (element == null || !Shown(element))
        {
            Console.WriteLine("not on screen: " + words.ElementAtOrDefault(1));
            return;
        }

        var rest = words.ElementAtOrDefault(2) ?? "";
        switch (words[0])
        {
            case "click":
                element.SendEvent(new ClickEvent());
                break;
            case "type":
                ((TextField)element).value = rest;
                break;
            case "select":
                ((ListView)element).SetSelection(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                break;
            default:
                Console.WriteLine("unknown action: " + words[0]);
                break;
        }
    }

    static bool Shown(VisualElement element)
    {
        return element.visible && (element.parent == null || Shown(element.parent));
    }

    static void Show(VisualElement root)
    {
        Console.WriteLine("--");
        Print(root);
    }

    // Each visible element in tree order by name, with a button's or label's text, a field's value and a
    // list's item texts, the selected ones marked with *.
    static void Print(VisualElement element)
    {
        if (!element.visible)
        {
            return;
        }

        if (element is ListView list)
        {
            Console.WriteLine(list.name + ":");
            for (int i = 0; i < list.children.Count; i++)
            {
                Console.WriteLine((list.selectedIndices.Contains(i) ? "  * " : "  - ") + (list.children[i] as TextElement)?.text);
            }
            return;
        }

        if (element.name != null)
        {
            Console.WriteLine(element.name + ": " + (element as TextElement)?.text + (element as TextField)?.value);
        }
        foreach (var child in element.children)
        {
            Print(child);
        }
    }
}
