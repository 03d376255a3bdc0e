using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Converters.FilesAndCscs;

/// <summary>
/// Decides whether a Visual Basic syntax tree is left out of analysis, first by file name and then
/// by the attributes on its classes.
/// </summary>
internal sealed class VBFileFilters
{
    public static bool ShouldSkipSyntaxTreeForAnalysis(SyntaxTree tree, SemanticModel model, bool analyzeGeneratedCode = false)
    {
        // When generated code is requested, nothing is skipped and neither check runs.
        if (analyzeGeneratedCode) { return false; }

        // Layer 1: Blindly skip files that are pure generated boilerplate (Designers). O(1) string math.
        if (IsFilePureGeneratedBoilerplate(tree.FilePath)) { return true; }

        // Layer 2: Analyze the code for Compiler Infrastructure (Runtime Engines).
        if (IsCompilerInfrastructureSyntaxTree(tree, model)) { return true; }

        return false;
    }

    private static class AssemblyVerificationTool
    {
        public static bool IsVBRuntimeReferencedInCompilation(Compilation compilation)
        {
            return CompilationHasVBRuntimeReferences(compilation);
        }

        private static bool CompilationHasVBRuntimeReferences(Compilation compilation)
        {
            return compilation.References.Any(r => r.Display?.Contains("VisualBasic", StringComparison.OrdinalIgnoreCase) == true);
        }
    }

    private static bool IsFilePureGeneratedBoilerplate(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath)) { return false; }
        // Only the file name is tested, so directory names play no part.
        string fileName = Path.GetFileName(filePath);

        // Exclure les fichiers .Designer.vb qui ne sont pas Settings ou Resources
        if (fileName.Contains(".Designer.") || fileName.Contains(".designer.") || fileName.EndsWith(".Designer.vb", StringComparison.OrdinalIgnoreCase))
        {
            // Pour les fichiers Designer, toujours capturer Settings.Designer.vb et Resources.Designer.vb
            // même s'ils ne contiennent que des boilerplate
            if (fileName.Equals("Settings.Designer.vb", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("Resources.Designer.vb", StringComparison.OrdinalIgnoreCase))
            {
                return false; // NE PAS exclure ces fichiers
            }

            // Exclure les autres fichiers .Designer.vb (comme Form1.Designer.vb)
            return true;
        }

        // Exclure les fichiers .g.vb
        if (fileName.EndsWith(".g.vb", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// If the tree has any namespace named My, only classes inside those namespaces are examined,
    /// and the root-level CompilerGenerated check is skipped for the whole tree.
    /// </summary>
    private static bool IsCompilerInfrastructureSyntaxTree(SyntaxTree tree, SemanticModel model)
    {
        // Un nœud est ignoré s'il correspond à l'une de ces signatures :
        // 1. Le conteneur est un namespace 'My'
        // 2. Ou bien, c'est une déclaration de classe se décorant d'attributs spécifiques du compilateur d'espace `System.Runtime` ou `Microsoft.VisualBasic.Embedded`.

        // On récupère la racine de l'Arbre
        SyntaxNode root = tree.GetRoot();

        // Recherche d'un namespace de scope 'My' OU classe de namespace 'My'
        var myNamespaces = root.DescendantNodes()
                                .OfType<NamespaceBlockSyntax>()
                                .Where(ns => ns.NamespaceStatement.Name.ToString() == "My")
                                .ToList();

        if (myNamespaces.Any())
        {
            // Si c'est à l'intérieur du bloc `My {}` ou une definition `Namespace My`
            // On vérifie toutes les classes imbriquées à l'intérieur sans limite de profondeur
            bool isInfrastructureInMyNamespace = myNamespaces.SelectMany(ns => ns.DescendantNodes().OfType<ClassBlockSyntax>())
                                                              .Any(cls => ContainsVBRuntimeEmbeddedAttributeOrFallback(
                                                                     cls.ClassStatement.AttributeLists, model));
            if (isInfrastructureInMyNamespace)
            {
                return true;
            }
        }
        else
        {
            // Si ce n'est pas à l'intérieur d'un namespace `My`,
            // On scanne directement la racine pour toute classe avec [CompilerGenerated] et [System.Diagnostics.DebuggerNonUserCode]
            var rootClasses = root.DescendantNodes().OfType<ClassBlockSyntax>().ToList();
            // Both attributes must be on the same class. CompilerGenerated on its own is not
            // enough.
            bool isInfrastructureInRoot = rootClasses.Any(cls => ContainsCompilerGeneratedAttribute(cls.ClassStatement.AttributeLists, model) &&
                                                               ContainsDebuggerNonUserCodeAttribute(cls.ClassStatement.AttributeLists, model));

            if (isInfrastructureInRoot)
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsCompilerGeneratedAttribute(SyntaxList<AttributeListSyntax> attributeLists, SemanticModel model)
    {
        foreach (AttributeListSyntax attributeList in attributeLists)
        {
            foreach (AttributeSyntax attribute in attributeList.Attributes)
            {
                // The symbol is the attribute's constructor, so its containing type is the
                // attribute class. Attributes that do not resolve give null and fail this test.
                INamedTypeSymbol? symbol = model.GetSymbolInfo(attribute).Symbol?.ContainingType;
                if (symbol?.ToDisplayString() == "System.Runtime.CompilerServices.CompilerGeneratedAttribute")
                    return true;
            }
        }
        return false;
    }

    private static bool ContainsVBRuntimeEmbeddedAttributeOrFallback(SyntaxList<AttributeListSyntax> attributeLists, SemanticModel model)
    {
        foreach (AttributeListSyntax attributeList in attributeLists)
        {
            foreach (AttributeSyntax attribute in attributeList.Attributes)
            {
                INamedTypeSymbol? symbol = model.GetSymbolInfo(attribute).Symbol?.ContainingType;

                // Si Roslyn résout le type
                if (symbol?.ToDisplayString() == "Microsoft.VisualBasic.EmbeddedAttribute")
                {
                    return true;
                }

                // Fallback: Si Roslyn ne résout pas (UnresolvedAttribute) à cause d'un `My` namespace qui masque le scope, 
                // on fallback sur l'analyse purement textuelle des Tokens Raw VB Syntax
                string textName = attribute.Name.ToString();
                // This text test runs even when the name does resolve to a different type. For
                // example, "Global.Microsoft.VisualBasic.EmbeddedFoo" would still match the
                // StartsWith check.
                if (textName.StartsWith("Global.Microsoft.VisualBasic.Embedded", StringComparison.OrdinalIgnoreCase) ||
                    textName.Contains("Microsoft.VisualBasic.Embedded"))
                {
                    return true;
                }

                // Vérifier aussi l'import implicite en s'assurant que ce n'est pas un namespace utilisateur externe écrasé
                NamespaceBlockSyntax? ns = attribute.Ancestors().OfType<NamespaceBlockSyntax>().FirstOrDefault();
                // A bare Embedded name only counts when the nearest enclosing namespace block is
                // literally named My.
                if ((textName.Equals("Embedded", StringComparison.OrdinalIgnoreCase) ||
                     textName.Equals("EmbeddedAttribute", StringComparison.OrdinalIgnoreCase)) &&
                    ns?.NamespaceStatement.Name.ToString() == "My")
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool ContainsDebuggerNonUserCodeAttribute(SyntaxList<AttributeListSyntax> attributeLists, SemanticModel model)
    {
        foreach (AttributeListSyntax attributeList in attributeLists)
        {
            foreach (AttributeSyntax attribute in attributeList.Attributes)
            {
                INamedTypeSymbol? symbol = model.GetSymbolInfo(attribute).Symbol?.ContainingType;
                if (symbol?.ToDisplayString() == "System.Diagnostics.DebuggerNonUserCodeAttribute")
                    return true;
            }
        }
        return false;
    }
}
