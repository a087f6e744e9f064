/*
 * Holds one wiki article's title, source Uri, parsed HTML and optional revision.
 */
using System;
using HtmlAgilityPack;

namespace PrivoVex
{
    internal sealed class WikiPage
    {
        public string Title;
        public Uri Original;
        public HtmlDocument Document;
        public long? Revision;
    }
}
