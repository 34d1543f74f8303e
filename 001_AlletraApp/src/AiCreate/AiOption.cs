/*
 * Puts three kinds of AI results (designs, images and motion components) behind one Id, Label and
 * Name, so callers can list and compare them without knowing which kind each is.
 */
using Alletra.Core;

namespace Alletra.App.AiCreate;

abstract record AiOption
{
    public abstract string Id { get; }

    public abstract string Label { get; }

    public abstract string Name { get; }

    public sealed record Design(AiDesignResult Result) : AiOption
    {
        public override string Id => Result.Id.ToString();

        public override string Label => Result.Direction;

        public override string Name => Result.Template.Name;
    }

    public sealed record Image(string Path, string Provider) : AiOption
    {
        /// <summary>
        /// The path serves as the Id, so two images with the same path share an Id even if their
        /// providers differ.
        /// </summary>
        public override string Id => Path;

        public override string Label => Provider;

        public override string Name => "Image";
    }

    public sealed record Motion(MotionComponent Component, string Direction) : AiOption
    {
        /// <summary>
        /// A motion option is identified by its component's folder.
        /// </summary>
        public override string Id => Component.Folder;

        public override string Label => Direction;

        public override string Name => Component.Name;
    }
}
