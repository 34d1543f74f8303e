using Alletra.Core;
using System;

namespace Alletra.App.AiCreate;

/// <summary>A request to open AI Create: the component being edited, if any, the mode, and
/// the kind of component.</summary>
internal sealed record AiCreateRequest(
    Guid? Editing = null,
    AiCreateMode Mode = AiCreateMode.Design,
    AiComponentKind Kind = AiComponentKind.Title);
