/*
 * Carries the names of optional features switched on; it is empty by default and never validated
 * here.
 */
using System;
using System.ComponentModel;

namespace Seq.Config;

class SeqFeaturesConfig
{
    [Description("The non-default features enabled on the Seq instance.")]
    public string[] Enabled { get; set; } = Array.Empty<string>();
}
