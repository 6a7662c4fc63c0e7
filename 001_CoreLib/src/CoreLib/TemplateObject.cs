/*
 * Marker attribute with no members; it is applied to template data properties such as Collector
 * and AlertAction.
 */
using System;

namespace CoreLib
{
    public class TemplateObject : Attribute
    {
        public TemplateObject() { }
    }
}
