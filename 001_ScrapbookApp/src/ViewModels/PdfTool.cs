/*
 * Names the three PDF tools that a view model can switch between.
 */
namespace Scrapbook.App.ViewModels;

public enum PdfTool { Highlight, Note, Draw }
