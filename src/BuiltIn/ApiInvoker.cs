/*
 * Exposes one public property or method of a project object as dynamic properties and applies it
 * when a signal is raised. When "Object" changes, the code lists the object's properties and
 * method signatures whose types are enums or among DynamicProperty.GetValidTypes, and stores that
 * list as the allowed values of "Member". When "Member" changes, it replaces all other dynamic
 * properties with a "value" property, or with one property per parameter plus "return".
 * OnIOSignalValueChanged reads those properties back and sets the property or invokes the method.
 * FindMember turns the "Member" text into reflection info for both paths, so the signature format
 * built here and its parsing there must stay in step.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// InvokeApi
	/// </summary>
	internal class ApiInvoker : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.DynamicProperty changedProperty, object oldValue )
		{
			ProjectObject obj = (ProjectObject)component.Properties["Object"].Value;
			// Enum types are not checked against this list; they are accepted separately because
			// they are shown as strings of their names.
			List<Type> allowedTypes = new List<Type>( DynamicProperty.GetValidTypes() );

			// update allowed members if the object has changed.
			if( changedProperty.Name == "Object" )
			{
				List<string> members = new List<string>();

				if( obj != null )
				{
					Type objType = obj.GetType();

					foreach( var prop in objType.GetProperties( BindingFlags.Public | BindingFlags.Instance ) )
					{
						// Indexers need arguments, so they cannot be shown as a single value and
						// are skipped.
						if( prop.GetIndexParameters().Length == 0 )
						{
							if( prop.PropertyType.IsEnum || allowedTypes.Contains( prop.PropertyType ) )
							{
								members.Add( prop.Name );
							}
						}
					}

					foreach( var methodInfo in objType.GetMethods( BindingFlags.Public | BindingFlags.Instance ) )
					{
						// Special names include property accessors such as get_X, so properties
						// are not listed a second time as methods.
						if( methodInfo.IsSpecialName )
							continue;

						bool parametersValid = true;
						bool firstArgument = true;

						// Builds text such as "Move(System.Double x, System.Double y)". The full
						// type names let FindMember resolve each type again with Type.GetType.
						string memberName = methodInfo.Name + "(";

						foreach( var parameter in methodInfo.GetParameters() )
						{
							// Out parameters and unsupported types mark the method invalid. The
							// loop still finishes the text, but only valid signatures are added.
							if( parameter.IsOut ||
								( !parameter.ParameterType.IsEnum && !allowedTypes.Contains( parameter.ParameterType ) ) )
							{
								parametersValid = false;
							}

							if( !firstArgument )
								memberName += ", ";
							memberName += ( parameter.ParameterType.FullName + " " + parameter.Name );
							firstArgument = false;
						}

						if( parametersValid )
						{
							members.Add( memberName + ")" );
						}
					}
				}

				// The names are joined with ';'. With no object the list is empty, so no members
				// can be chosen.
				component.Properties["Member"].Attributes[ KnownAttributeKey.AllowedValues ] = string.Join( ";", members.ToArray() );
				return;
			}

			// create new members
			if( changedProperty.Name == "Member" )
			{
				// list of old dynamic properties
				List<string> oldProperties = new List<string>();

				// Names are collected first and removed in a separate loop, so the collection is
				// not changed while it is being enumerated.
				foreach( DynamicProperty member in component.Properties )
				{
					if( member.Name == "Object" || member.Name == "Member" )
						continue;

					oldProperties.Add( member.Name );
				}

				// remove properties from the component
				foreach( string propName in oldProperties )
					component.Properties.Remove( propName );

				// find member info based on string
				MemberInfo memberInfo = FindMember( component );

				// If FindMember returns null, neither branch runs and only "Object" and "Member"
				// remain.
				if( memberInfo is PropertyInfo )
				{
					PropertyInfo propInfo = ( PropertyInfo ) memberInfo;

					DynamicProperty memberProperty = null;

					if( propInfo.PropertyType.IsEnum )
					{
						// An enum value is edited as one of its names. The current value is stored
						// as its name, and the signal handler parses it back.
						memberProperty = new DynamicProperty( "value", "System.String" );
						memberProperty.Attributes.Add( KnownAttributeKey.AllowedValues, string.Join( ";", Enum.GetNames( propInfo.PropertyType ) ) );
						if( propInfo.CanRead )
							memberProperty.Value = propInfo.GetValue( obj, null ).ToString();
					}
					else
					{
						memberProperty = new DynamicProperty( "value", propInfo.PropertyType.FullName );
						if( propInfo.CanRead )
							memberProperty.Value = propInfo.GetValue( obj, null );
					}

					// A writable property applies edits at once through AutoApply. Otherwise it is
					// read-only and Execute is disabled.
					if( propInfo.CanWrite )
					{
						memberProperty.Attributes.Add( KnownAttributeKey.AutoApply, "true" );
					}
					else
					{
						memberProperty.ReadOnly = true;
					}
					component.Properties.Add( memberProperty );

					// if member is read-only, disable execute since the command will fail
					component.IOSignals["Execute"].ReadOnly = !propInfo.CanWrite;
				}
				else if( memberInfo is MethodInfo )
				{
					MethodInfo methodInfo = (MethodInfo) memberInfo;

					foreach( var parameter in methodInfo.GetParameters() )
					{
						DynamicProperty memberProperty = null;

						// Each parameter property takes the parameter's name, which the signal
						// handler uses to look it up again.
						if( parameter.ParameterType.IsEnum )
						{
							memberProperty = new DynamicProperty( parameter.Name, "System.String" );
							memberProperty.Attributes.Add( KnownAttributeKey.AllowedValues, string.Join( ";", Enum.GetNames( parameter.ParameterType ) ) );
						}
						else
						{
							memberProperty = new DynamicProperty( parameter.Name, parameter.ParameterType.FullName );
						}

						memberProperty.Attributes.Add( KnownAttributeKey.AutoApply, "true" );
						component.Properties.Add( memberProperty );
					}

					// add a return value as well
					if( methodInfo.ReturnType != typeof( void ) )
					{
						DynamicProperty memberProperty = null;

						// Return types outside the allowed list are shown as a string. The signal
						// handler matches this by checking the property's value type.
						if( allowedTypes.Contains( methodInfo.ReturnType ) )
						{
							memberProperty = new DynamicProperty( "return", methodInfo.ReturnType.FullName );
						}
						else
						{
							memberProperty = new DynamicProperty( "return", "System.String" );
						}

						memberProperty.ReadOnly = true;
						component.Properties.Add( memberProperty );
					}

					// method member always allows execution method
					component.IOSignals["Execute"].ReadOnly = false;
				}
			}
		}

		/// <summary>
		/// Gets member info from a string
		/// Example: member="Name" will return a PropertyInfo object 
		/// Example2: member="Move(double x, double y, double z)" will return a MethodInfo object
		/// </summary>
		/// <param name="component">Smart Component</param>
		/// <returns>MemberInfo or null if not found</returns>
		private MemberInfo FindMember( SmartComponent component )
		{
			ProjectObject obj = (ProjectObject) component.Properties["Object"].Value;

			if( obj == null )
				return null;

			string memberName = (string) component.Properties["Member"].Value;
			// A member name without '(' is a property; one with '(' is a method signature.
			int parenIndex = memberName.IndexOf( '(' );

			// no parenthesis = property name
			if( parenIndex == -1 )
			{
				return obj.GetType().GetProperty( memberName );
			}
			else
			{
				List<Type> parameterTypes = new List<Type>();
				// For "Move(System.Double x, System.Double y)" this yields "System.Double x" and "
				// System.Double y". "Reset()" yields no entries, so the method is looked up with
				// an empty type array.
				string[] types = memberName.Substring( parenIndex + 1 ).TrimEnd( new char[] { ')' } ).Split( ",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );

				// determine arguments from string in string parenthesis
				foreach( var typePair in types )
				{
					// Keeps the first space-separated token, here "System.Double", and drops the
					// parameter name.
					string typeName = typePair.Trim().Split( new char[] { ' ' } )[0];

					// Without an assembly name, Type.GetType only searches the calling assembly
					// and mscorlib, so the three RobotStudio assemblies are tried in turn.
					Type t = Type.GetType( typeName );

					if( t == null )
						t = Type.GetType( typeName + ",ABB.Robotics.RobotStudio.Stations" );

					if( t == null )
						t = Type.GetType( typeName + ",ABB.Robotics.RobotStudio" );

					if( t == null )
						t = Type.GetType( typeName + ",ABB.Robotics.Math" );

					// One unresolved parameter type makes the whole member count as not found.
					if( t == null )
						return null;

					parameterTypes.Add( t );
				}

				// Matching on exact parameter types selects the right overload among methods of
				// the same name.
				return obj.GetType().GetMethod( memberName.Substring( 0, parenIndex ), parameterTypes.ToArray() );
			}
		}

		/// <summary>
		/// Execute method or set a property value
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedSignal">The changed signal</param>
		public override void OnIOSignalValueChanged( ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.IOSignal changedSignal )
		{
			// only do this once when signal goes from 0 -> 1
			if( ( int )changedSignal.Value != 1 )
				return;

			ProjectObject obj = ( ProjectObject ) component.Properties["Object"].Value;

			// With no object or no resolvable member this is null, and neither branch runs.
			MemberInfo memberInfo = FindMember( component );

			if( memberInfo is PropertyInfo )
			{
				PropertyInfo propInfo = ( PropertyInfo )memberInfo;

				// set property value here
				if( propInfo.PropertyType.IsEnum )
				{
					// The "value" property holds the enum name, so it is parsed back into the
					// property's enum type.
					propInfo.SetValue( obj, Enum.Parse( propInfo.PropertyType, (string)component.Properties["value"].Value ), null );
				}
				else
				{
					propInfo.SetValue( obj, component.Properties["value"].Value, null );
				}
			}
			else if( memberInfo is MethodInfo )
			{
				var methodInfo = (MethodInfo) memberInfo;

				List<object> parameterValues = new List<object>();

				// get parameter values from dynamic properties
				foreach( ParameterInfo param in methodInfo.GetParameters() )
				{
					// Parameter properties were created under the parameter names, so each value
					// is fetched by the same name.
					object val = component.Properties[ param.Name ].Value;

					if( param.ParameterType.IsEnum )
					{
						parameterValues.Add( Enum.Parse( param.ParameterType, (string)val ) );
						continue;
					}

					parameterValues.Add( val );
				}

				// execute method
				object retVal = methodInfo.Invoke( obj, parameterValues.ToArray() );

				// update return value if any
				if( methodInfo.ReturnType != typeof( void ) )
				{
					DynamicProperty returnProp = component.Properties["return"];

					// A string-typed "return" means the real return type was not supported, so the
					// result is stored as its string form.
					if( returnProp.ValueType == typeof( string ) )
					{
						returnProp.Value = Convert.ToString( retVal );
					}
					else
					{
						returnProp.Value = retVal;
					}
				}
			}
		}
	}
}
