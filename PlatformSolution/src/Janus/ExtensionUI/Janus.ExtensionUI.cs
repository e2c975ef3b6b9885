/*
 * Declares the contracts for an extension UI: a public interface that creates properties, lists,
 * objects and class definitions, and two internal interfaces that expose maps from types to class
 * definitions and name-keyed commands, properties and attributes.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Exceptions;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
  public interface IEUIExtension
  {
    PropertyValue<T> CreateProperty<T>(PropertyDefinition propertyDefinition);

    ObjectList CreateList(PropertyDefinition listDefinition);

    ObjectValue CreateObject(ClassDefinition classDefinition);

    ClassDefinition CreateClassDefinition(string className);

    ClassDefinition GetClassDefinition(string className);
  }

  internal interface IEUIClassHolder
  {
    Dictionary<Type, ClassDefinition> knownClasses { get; set; }
  }


  internal interface _IEUIBinder
  {
    Dictionary<Type, ClassDefinition> Classes { get; }
    /// <summary>
    /// Each command name maps to a list, so one name can carry several actions.
    /// </summary>
    Dictionary<string, List<IEUIAction>> Commands { get; }
    Dictionary<string, PropertyValue> Properties { get; }
    Dictionary<string, List<Object>> Attributes { get; }
  }
}
