// Stand-in for Revit's API: a plain in-memory model, not Revit.
// `doc.Create` (DB/DocumentCreate.cs) hands this out; a union is a fitting instance joined to both connectors.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document)
        {
            _document = document;
        }

        /// <summary>
        /// A family instance at the point. It carries the parameters its type declares, with the type's values,
        /// as the family would give them; the model box is not computed (set `BoundingBox` host-side).
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Autodesk.Revit.DB.Structure.StructuralType structuralType)
        {
            _document.CheckModifiable();

            if (!symbol.IsActive)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            }

            var instance = new FamilyInstance
            {
                Name = symbol.Name, Category = symbol.Category, TypeId = symbol.Id, StructuralType = structuralType,
                Location = new LocationPoint(location), Transform = Transform.CreateTranslation(location),
            };
            foreach (Parameter parameter in symbol.Parameters)
            {
                instance.SetParameter(parameter.Definition.Name, parameter.StorageType switch
                {
                    StorageType.String => parameter.AsString(),
                    StorageType.Double => parameter.AsDouble(),
                    StorageType.Integer => parameter.AsInteger(),
                    StorageType.ElementId => parameter.AsElementId(),
                    _ => (object)null,
                });
            }

            return _document.Add(instance);
        }

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            _document.CheckModifiable();

            Category category = connector1.Owner is Pipe
                ? new Category(BuiltInCategory.OST_PipeFitting, "Соединительные детали трубопроводов")
                : new Category(BuiltInCategory.OST_DuctFitting, "Соединительные детали воздуховодов");
            var union = new FamilyInstance { Name = "Муфта", Category = category, Location = new LocationPoint(connector1.Origin) };
            XYZ facing = connector1.CoordinateSystem.BasisZ;
            union.MEPModel = new MEPModel(new Connector(union, connector1.Origin, facing.Negate()), new Connector(union, connector2.Origin, facing));
            _document.Add(union);
            union.MEPModel.ConnectorManager.Connectors.Items[0].ConnectTo(connector1);
            union.MEPModel.ConnectorManager.Connectors.Items[1].ConnectTo(connector2);
            return union;
        }
    }
}
