/*
 * Plain data holders linking a model to its mesh, renderables and per-subset materials, with no
 * logic.
 */
namespace Procyon.Graphics
{
	using DallaLio.Utility;

	internal class Model
	{
		public ModelSubset[]	Subsets;
		public Mesh				Mesh;
		public Renderable		RenderableList;
	}
	
	internal class ModelSubset : ListItem<ModelSubset>
	{
		public Model		Model;
		public Material		Material;
		public int			Index;
	}
}
